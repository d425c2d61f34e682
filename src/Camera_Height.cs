using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace CameraTools;

// Sets the active view camera's height relative to the CPlane.
[System.Runtime.InteropServices.Guid("93fb5904-28a8-43f8-8180-1bce375056ef")]
public class Camera_Height : CameraToolsCommand
{
  // Remembered across command runs, like Rhino's own prompts.
  private static bool s_level;

  public Camera_Height()
  {
    Instance = this;
  }

  public static Camera_Height Instance { get; private set; }

  public override string EnglishName => "Camera_Height";

  protected override Result RunCommand(RhinoDoc doc, RunMode mode)
  {
    // Camera locks are lifted for the whole move and restored on dispose, including the early
    // returns.
    using var suspend = CameraLocks.Suspend(doc);
    return MoveCamera(doc, mode);
  }

  private Result MoveCamera(RhinoDoc doc, RunMode mode)
  {
    var view = doc.Views.ActiveView;
    if (view == null || !view.ActiveViewport.IsPerspectiveProjection)
    {
      RhinoApp.WriteLine("Camera_Height must be called from a perspective viewport.");
      return Result.Failure;
    }

    var viewport = view.ActiveViewport;
    double current = CameraHeight.Measure(
      doc,
      viewport,
      out bool isFromObject,
      out var ground);
    var start = viewport.CameraLocation;

    // Draw the height as a line from the camera to the ground below it. The
    // line stays while the getter waits for input.
    var conduit = new HeightLineConduit(start, ground) { Enabled = true };
    doc.Views.Redraw();

    double newHeight;
    Plane plane;
    Vector3d shift;
    Point3d end;
    Point3d target;
    try
    {
      var gn = new GetNumber();
      gn.SetCommandPrompt(string.Format(
        "Camera height (currently {0} above {1})",
        DistanceText.Format(doc, current),
        isFromObject ? "the highest object below" : "the CPlane"));
      gn.SetDefaultNumber(current);
      gn.AcceptNothing(true);

      var levelOption = new OptionToggle(s_level, "No", "Yes");
      gn.AddOptionToggle("Level", ref levelOption);

      GetResult result;
      while ((result = gn.Get()) == GetResult.Option)
      {
        // The toggle checkboxes only redraw when the prompt does.
      }

      if (result == GetResult.Number)
        newHeight = gn.Number();
      else if (result == GetResult.Nothing)
        newHeight = current;
      else
        return Result.Cancel;

      // Reached only on a number or Enter. A cancel returns first and keeps the previous Level
      // choice.
      s_level = levelOption.CurrentValue;
    }
    finally
    {
      // Runs on every exit, so the height line never outlives the prompt.
      conduit.Enabled = false;
      doc.Views.Redraw();
    }

    plane = viewport.ConstructionPlane();

    // The whole camera set rides along, target included.
    shift = plane.ZAxis * (newHeight - current);
    end = start + shift;

    target = viewport.CameraTarget + shift;

    if (s_level)
    {
      // Rotate the direction into the horizontal about the camera, which
      // keeps the height the user set and only levels the view.
      var ahead = target - end;
      // Removes the part along the plane normal: ahead (3,0,4) with Z up becomes (3,0,0). The
      // target distance shrinks to the horizontal part.
      var levelAhead = ahead - plane.ZAxis * (ahead * plane.ZAxis);
      if (levelAhead.Length > RhinoMath.ZeroTolerance)
        target = end + levelAhead;
      else
        RhinoApp.WriteLine("Camera is looking straight up or down, so it can't be leveled.");
    }

    viewport.SetCameraLocations(target, end);
    // Up is forced only when levelling; otherwise the viewport keeps its existing up.
    if (s_level)
      viewport.CameraUp = plane.ZAxis;
    view.Redraw();

    RhinoApp.WriteLine("Camera height is now {0}.",
      DistanceText.Format(doc, newHeight));

    return Result.Success;
  }

  // The height from the camera to the ground below it: a red line with an X
  // at each end.
  private class HeightLineConduit : DisplayConduit
  {
    private readonly Point3d m_camera;
    private readonly Point3d m_ground;

    public HeightLineConduit(Point3d camera, Point3d ground)
    {
      m_camera = camera;
      m_ground = ground;
    }

    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
      e.IncludeBoundingBox(new BoundingBox(new[] { m_camera, m_ground }));
    }

    protected override void DrawOverlay(DrawEventArgs e)
    {
      e.Display.DrawLine(m_camera, m_ground, System.Drawing.Color.Red, 2);
      e.Display.DrawPoint(m_camera, PointStyle.X, 5, System.Drawing.Color.Red);
      e.Display.DrawPoint(m_ground, PointStyle.X, 5, System.Drawing.Color.Red);
    }
  }
}
