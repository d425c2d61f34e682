// Stand-in for RhinoCommon's display (Rhino.Display): views and their viewports' cameras,
// display conduits, and a pipeline that records each draw call as one line of text instead of
// drawing. Written from the plug-in's calls.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display;

public class ViewEventArgs : EventArgs
{
    internal ViewEventArgs(RhinoView view) { View = view; }

    public RhinoView View { get; }
}

public class RhinoView
{
    internal RhinoView(RhinoDoc doc, string name, bool perspective, Point3d camera, Point3d target, Vector3d up)
    {
        Document = doc;
        ActiveViewport = new RhinoViewport(this, name, perspective, camera, target, up);
    }

    public RhinoDoc Document { get; }
    public RhinoViewport ActiveViewport { get; }
    public Guid ActiveViewportID => ActiveViewport.Id;

    // The view is all viewport: no title bar or border around it.
    public Size Size
    {
        get => ActiveViewport.Size;
        set => ActiveViewport.SetSize(value);
    }

    public Rectangle ScreenRectangle => new Rectangle(Point.Empty, Size);

    // What the last redraw drew, one draw call a line.
    internal List<string> LastFrame { get; private set; } = new List<string>();

    public static event EventHandler<ViewEventArgs> Modified;
    public static event EventHandler<ViewEventArgs> SetActive;
    public static event EventHandler<ViewEventArgs> Destroy;

    // A view whose camera, lens or size changed since the last redraw is reported as modified,
    // then every enabled conduit draws it.
    public void Redraw()
    {
        if (ActiveViewport.Changed)
        {
            ActiveViewport.Changed = false;
            Modified?.Invoke(this, new ViewEventArgs(this));
        }
        var display = new DisplayPipeline();
        List<DisplayConduit> conduits = DisplayConduit.EnabledConduits.ToList();
        foreach (DisplayConduit conduit in conduits)
            conduit.RaiseCalculateBoundingBox(new CalculateBoundingBoxEventArgs(display, this));
        foreach (DisplayConduit conduit in conduits)
            conduit.RaiseDrawForeground(new DrawEventArgs(display, this));
        foreach (DisplayConduit conduit in conduits)
            conduit.RaiseDrawOverlay(new DrawEventArgs(display, this));
        LastFrame = display.Calls;
    }

    internal static void RaiseSetActive(RhinoView view) => SetActive?.Invoke(null, new ViewEventArgs(view));
    internal static void RaiseDestroy(RhinoView view) => Destroy?.Invoke(null, new ViewEventArgs(view));
}

public class RhinoViewport
{
    private Vector3d m_up;
    private double m_lens = 50.0;

    internal RhinoViewport(RhinoView parent, string name, bool perspective, Point3d camera, Point3d target, Vector3d up)
    {
        ParentView = parent;
        Name = name;
        IsPerspectiveProjection = perspective;
        CameraLocation = camera;
        CameraTarget = target;
        m_up = up;
    }

    public Guid Id { get; internal set; } = Guid.NewGuid();
    public string Name { get; }
    public RhinoView ParentView { get; }
    public bool IsPerspectiveProjection { get; }
    public Point3d CameraLocation { get; private set; }
    public Point3d CameraTarget { get; private set; }
    /// <summary>
    /// Every viewport starts at a fixed 1600 by 900 until its view's Size is set, whereas in Rhino
    /// the size follows the viewport's window on screen.
    /// </summary>
    public Size Size { get; private set; } = new Size(1600, 900);
    public Rectangle Bounds => new Rectangle(0, 0, Size.Width, Size.Height);

    // Set by a change of camera, lens or size; the next redraw reports the view as modified.
    internal bool Changed { get; set; }

    public Vector3d CameraUp
    {
        get => m_up;
        set { m_up = value; Changed = true; }
    }

    public double Camera35mmLensLength
    {
        get => m_lens;
        set { m_lens = value; Changed = true; }
    }

    /// <summary>
    /// Returns world XY for every viewport. In Rhino each viewport keeps its own construction
    /// plane, and the Front and Right views of the default template use vertical ones.
    /// </summary>
    public Plane ConstructionPlane() => Plane.WorldXY;

    public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
    {
        CameraTarget = targetLocation;
        CameraLocation = cameraLocation;
        Changed = true;
    }

    // With updateCameraLocation the camera moves along with the target, keeping its direction;
    // without it the camera stays and turns to the new target.
    public void SetCameraTarget(Point3d targetLocation, bool updateCameraLocation)
    {
        if (updateCameraLocation)
            CameraLocation = CameraLocation + (targetLocation - CameraTarget);
        CameraTarget = targetLocation;
        Changed = true;
    }

    internal void SetSize(Size size)
    {
        Size = size;
        Changed = true;
    }
}

public abstract class DisplayConduit
{
    internal static readonly List<DisplayConduit> EnabledConduits = new List<DisplayConduit>();

    public bool Enabled
    {
        get => EnabledConduits.Contains(this);
        set
        {
            EnabledConduits.Remove(this);
            if (value)
                EnabledConduits.Add(this);
        }
    }

    protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
    protected virtual void DrawForeground(DrawEventArgs e) { }
    protected virtual void DrawOverlay(DrawEventArgs e) { }

    internal void RaiseCalculateBoundingBox(CalculateBoundingBoxEventArgs e) => CalculateBoundingBox(e);
    internal void RaiseDrawForeground(DrawEventArgs e) => DrawForeground(e);
    internal void RaiseDrawOverlay(DrawEventArgs e) => DrawOverlay(e);
}

public class DrawEventArgs : EventArgs
{
    internal DrawEventArgs(DisplayPipeline display, RhinoView view)
    {
        Display = display;
        Viewport = view.ActiveViewport;
        RhinoDoc = view.Document;
    }

    public DisplayPipeline Display { get; }
    public RhinoViewport Viewport { get; }
    public RhinoDoc RhinoDoc { get; }
}

public class CalculateBoundingBoxEventArgs : DrawEventArgs
{
    internal CalculateBoundingBoxEventArgs(DisplayPipeline display, RhinoView view) : base(display, view) { }

    public void IncludeBoundingBox(BoundingBox box) => Display.Record($"IncludeBoundingBox {box.Min} {box.Max}");
}

public enum PointStyle
{
    X,
    RoundSimple
}

// Records each draw call as a line: the call's name, its coordinates, colours and sizes.
public class DisplayPipeline
{
    internal DisplayPipeline() { }

    internal List<string> Calls { get; } = new List<string>();

    internal void Record(string call) => Calls.Add(call);

    // A plain estimate of the text's extent: 0.6 of the height a character, one height tall.
    public Rectangle Measure2dText(string text, Point2d definitionPoint, bool middleJustified, double rotationRadians, int height, string fontFace)
    {
        // rotationRadians and fontFace are ignored here, whereas Rhino measures the text in the
        // given font; for example, "abc" at height 10 gives a width of round(3 × 10 × 0.6) = 18.
        int width = (int)Math.Round((text ?? "").Length * height * 0.6);
        int x = (int)Math.Round(definitionPoint.X - (middleJustified ? width / 2.0 : 0));
        int y = (int)Math.Round(definitionPoint.Y - (middleJustified ? height / 2.0 : 0));
        return new Rectangle(x, y, width, height);
    }

    public void Draw2dLine(Point from, Point to, Color color, float thickness) =>
        Record($"Draw2dLine {from.X},{from.Y} {to.X},{to.Y} color={Format(color)} thickness={thickness}");

    public void Draw2dRectangle(Rectangle rectangle, Color strokeColor, int thickness, Color fillColor) =>
        Record($"Draw2dRectangle {rectangle.X},{rectangle.Y} {rectangle.Width}x{rectangle.Height} stroke={Format(strokeColor)} thickness={thickness} fill={Format(fillColor)}");

    public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height) =>
        Draw2dText(text, color, screenCoordinate, middleJustified, height, "Arial");

    public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height, string fontface) =>
        Record($"Draw2dText \"{text}\" {screenCoordinate} color={Format(color)} height={height} font={fontface}{(middleJustified ? " middle" : "")}");

    public void DrawDottedLine(Point3d from, Point3d to, Color color) =>
        Record($"DrawDottedLine {from} {to} color={Format(color)}");

    public void DrawLine(Point3d from, Point3d to, Color color, int thickness) =>
        Record($"DrawLine {from} {to} color={Format(color)} thickness={thickness}");

    public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) =>
        Record($"DrawPoint {point} {style} radius={radius} color={Format(color)}");

    public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) =>
        Record($"DrawPolyline {string.Join(" ", polyline)} color={Format(color)} thickness={thickness}");

    // r,g,b for an opaque colour, r,g,b,a otherwise: the form colours are typed in.
    internal static string Format(Color color) =>
        color.A == 255 ? $"{color.R},{color.G},{color.B}" : $"{color.R},{color.G},{color.B},{color.A}";
}

public struct Color4f
{
    public Color4f(Color color)
    {
        R = color.R / 255f;
        G = color.G / 255f;
        B = color.B / 255f;
        A = color.A / 255f;
    }

    /// <summary>
    /// R, G, B and A are private in this stub, so callers can read the colour back only through
    /// AsSystemColor, whereas RhinoCommon's Color4f exposes them as public properties.
    /// </summary>
    private float R { get; }
    private float G { get; }
    private float B { get; }
    private float A { get; }

    public Color AsSystemColor() =>
        Color.FromArgb((int)Math.Round(A * 255), (int)Math.Round(R * 255), (int)Math.Round(G * 255), (int)Math.Round(B * 255));
}
