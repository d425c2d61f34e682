/*
 * Draws camera reticles, masks, composition marks and overlay text on Rhino viewports, and
 * supplies the dialog and icon helpers the camera panel uses. The display conduit goes through
 * WatchedViewports.watchList on every foreground redraw. For each entry whose viewport ID matches
 * the viewport being drawn, it reads that entry's reticles and text settings, so it draws only
 * what that shared list holds at redraw time. NewReticleDialog collects an aspect, a color and a
 * line weight, and picks a starting hue away from the existing reticle colors. PanelIcons loads
 * embedded icons and sizes them, returning the plain icon or null where sizing or loading is
 * unavailable. DistanceText and Lens are small standalone helpers.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using Eto.Drawing;
using Eto.Forms;

namespace CameraTools
{
  /// <summary>
  /// Formats a length in the document's own distance setting ("87 mm"), falling back to a plain number when
  /// there is no document.
  /// </summary>
  internal static class DistanceText
  {
    /// <summary>RhinoDoc.FormatNumber(double) is looked up by reflection, so it is only used where it exists.</summary>
    private static readonly System.Reflection.MethodInfo s_formatNumber =
      typeof(RhinoDoc).GetMethod("FormatNumber", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, new[] { typeof(double) }, null);

    /// <summary>
    /// Tries the document's own FormatNumber first and returns its result if it is a non-empty
    /// string. Otherwise it builds the text from the model precision and a unit abbreviation. For
    /// example, 87.5 with precision 3 in millimeters gives "87.500 mm".
    /// </summary>
    public static string Format(RhinoDoc doc, double value)
    {
      // Without a document, the value gets a fixed two decimals and no unit, so 87.5 gives "87.50"
      // with the current culture's separator.
      if (doc == null)
        return value.ToString("0.00");

      if (s_formatNumber != null)
      {
        try
        {
          // Any exception thrown by the reflected call is swallowed, and an empty or non-string
          // result falls through to the manual format below.
          if (s_formatNumber.Invoke(doc, new object[] { value }) is string formatted && formatted.Length > 0)
            return formatted;
        }
        catch {}
      }

      // The precision is clamped to 0..8 before it builds the "F" format string, so a stored -1
      // gives "F0" and 12 gives "F8".
      int precision = Math.Max(0, Math.Min(8, doc.ModelDistanceDisplayPrecision));
      var text = value.ToString("F" + precision);
      var abbreviation = UnitAbbreviation(doc.ModelUnitSystem);
      return string.IsNullOrEmpty(abbreviation) ? text : text + " " + abbreviation;
    }

    /// <summary>
    /// Any unit system not listed returns an empty abbreviation, and Format then shows the number
    /// alone.
    /// </summary>
    private static string UnitAbbreviation(Rhino.UnitSystem units)
    {
      switch (units)
      {
        case Rhino.UnitSystem.Millimeters: return "mm";
        case Rhino.UnitSystem.Centimeters: return "cm";
        case Rhino.UnitSystem.Meters: return "m";
        case Rhino.UnitSystem.Kilometers: return "km";
        case Rhino.UnitSystem.Inches: return "in";
        case Rhino.UnitSystem.Feet: return "ft";
        case Rhino.UnitSystem.Yards: return "yd";
        case Rhino.UnitSystem.Miles: return "mi";
        default: return "";
      }
    }
  }

  public class DrawViewportMasks : DisplayConduit
  {
    /// <summary>
    /// Returns early on a degenerate frame, or when the reticle asks for neither a center mark nor
    /// thirds. Lines are drawn at least 1 pixel wide, even when the reticle weight is 0.
    /// </summary>
    private static void DrawMarks(DisplayPipeline display, System.Drawing.Rectangle frame, Reticle reticle)
    {
      if (frame.Width <= 0 || frame.Height <= 0)
        return;
      if (!reticle.GetCenterMark() && reticle.GetThirds() == ThirdsMarkers.Off)
        return;

      var color = reticle.GetReticleSystemColor();
      float weight = Math.Max(1, reticle.GetReticleLineWeight());

      if (reticle.GetCenterMark())
      {
        // The arm length scales with the frame height but never drops below 6 px. A 600 px tall
        // frame gives 15 px arms, and a 200 px frame gives 5, which rounds up to the 6 px minimum.
        int arm = Math.Max(6, (int)Math.Round(frame.Height * 0.025));
        int cx = frame.X + frame.Width / 2;
        int cy = frame.Y + frame.Height / 2;
        display.Draw2dLine(new System.Drawing.Point(cx - arm, cy), new System.Drawing.Point(cx + arm, cy), color, weight);
        display.Draw2dLine(new System.Drawing.Point(cx, cy - arm), new System.Drawing.Point(cx, cy + arm), color, weight);
      }

      if (reticle.GetThirds() == ThirdsMarkers.Dots)
      {
        // The four dots sit where the thirds lines would cross, with i and j each taking the
        // values 1 and 2. The glyph size is 2% of the height with a 10 px minimum, so 600 px gives
        // 12.
        int size = Math.Max(10, (int)Math.Round(frame.Height * 0.02));
        for (int i = 1; i <= 2; i++)
        {
          for (int j = 1; j <= 2; j++)
          {
            var p = new Point2d(frame.X + frame.Width * i / 3.0, frame.Y + frame.Height * j / 3.0);
            display.Draw2dText("●", color, p, true, size);
          }
        }
      }
      else if (reticle.GetThirds() == ThirdsMarkers.Lines)
      {
        // Each thirds line stops short of the frame edges by an inset taken from the height, for
        // both directions. A 600 px frame gives a 24 px gap at each end.
        int inset = Math.Max(4, (int)Math.Round(frame.Height * 0.04));
        for (int i = 1; i <= 2; i++)
        {
          int vx = frame.X + (int)Math.Round(frame.Width * i / 3.0);
          int hy = frame.Y + (int)Math.Round(frame.Height * i / 3.0);
          display.Draw2dLine(new System.Drawing.Point(vx, frame.Top + inset), new System.Drawing.Point(vx, frame.Bottom - inset), color, weight);
          display.Draw2dLine(new System.Drawing.Point(frame.Left + inset, hy), new System.Drawing.Point(frame.Right - inset, hy), color, weight);
        }
      }
    }

    protected override void DrawForeground(DrawEventArgs e)
    {
      if (e.Viewport == null)
        return;
      // This fully transparent color is passed as the fill so that the frame and safe-frame
      // rectangles draw as outlines only.
      System.Drawing.Color noFill = System.Drawing.Color.FromArgb(0, 0, 0, 0);
      foreach (var watched in WatchedViewports.watchList)
      {
        if (watched.GetViewportID() == e.Viewport.Id)
        {
          // When a camera lock is on but masks and reticles are not drawn, this branch shows only
          // the camera-lock text. The branch below handles the drawn case.
          if (watched.AnyLock && !watched.AreMaskAndReticleDrawn())
          {
            // Only the camera lock text when no mask or reticle is drawn
            if (watched.GetShowText())
              ViewportTextDrawing.DrawViewportText(e.Display, e.Viewport.Bounds, watched, e.RhinoDoc ?? RhinoDoc.ActiveDoc, ViewportTextKind.CameraLock);
          }
        }

        if (watched.GetViewportID() == e.Viewport.Id && watched.AreMaskAndReticleDrawn())
        {
          // Reticles are walked from the end of the list, so the first reticle in the list is
          // painted last and ends up on top.
          for (int i = watched.m_reticleList.Count - 1; i >= 0; i--)
          {
            var reticle = watched.m_reticleList[i];
            // Draw reticle rects
            if (reticle.GetVisible())
            {
              // Index 0 is treated as the reticle frame and indices 1 to 4 as the mask rectangles,
              // so the list must hold at least five entries. Looping from 4 down to 0 paints the
              // masks before the frame outline, marks and label.
              var rectList = new List<System.Drawing.Rectangle>(reticle.GetReticleRects(watched));
              for (int k = 4; k >= 0; k--)
              {
                if (k > 0)
                {
                  if (reticle.GetExtMaskDraw())
                  {
                    // Mask rectangles with zero width or height are skipped, and masks are drawn
                    // only when the reticle enables them. They use the mask color for both the
                    // border and the fill.
                    if (rectList[k].Width > 0)
                      if (rectList[k].Height > 0)
                        e.Display.Draw2dRectangle(rectList[k], reticle.GetExtMaskSystemColor(), 0, reticle.GetExtMaskSystemColor());
                  }
                }
                else
                {
                  // A line weight of 0 suppresses the frame outline. The masks above are still
                  // drawn.
                  int lw = reticle.GetReticleLineWeight();
                  if (lw > 0)
                  {
                    e.Display.Draw2dRectangle(rectList[k], reticle.GetReticleSystemColor(), lw, noFill);
                  }

                  if (reticle.HasSafeFrame())
                  {
                    var safe = reticle.GetSafeFrameRect();
                    // The safe frame uses half the reticle weight, with a minimum of 1. Weight 4
                    // gives 2, while weights 3 and 0 both give 1.
                    if (safe.Width > 0 && safe.Height > 0)
                      e.Display.Draw2dRectangle(safe, reticle.GetReticleSystemColor(), Math.Max(1, lw / 2), noFill);
                  }

                  DrawMarks(e.Display, rectList[0], reticle);

                  if (reticle.GetShowAspectLabel())
                    ViewportTextDrawing.DrawAspectLabel(e.Display, rectList[0], reticle, watched.GetTextSettings());
                }
              }
            }
          }

          // Drawn last so the text sits on top of the reticles and masks.
          if (watched.GetShowText())
            ViewportTextDrawing.DrawViewportText(e.Display, e.Viewport.Bounds, watched, e.RhinoDoc ?? RhinoDoc.ActiveDoc, null);
        }
      }
    }
  }

  /// <summary>
  /// Holds a focal length that is always positive, defaulting to 24, along with an anamorphic flag,
  /// a stretch factor defaulting to 2.0 and a fixed "Generic" manufacturer.
  /// </summary>
  public class Lens
  {
    private double m_lengthDesired;
    private bool m_anamorphic;
    private float m_anamorphicStretch = 2.0f;
    private string m_manufacturer;
    private const float m_defaultLensLength = 24.0f;

    public Lens()
    {
      m_lengthDesired = m_defaultLensLength;
      m_anamorphic = false;
      m_manufacturer = "Generic";
    }

    /// <summary>
    /// Any length that is not greater than zero, including NaN, falls back to the 24 default
    /// instead of being stored.
    /// </summary>
    public Lens(double lensLength)
    {
      if (lensLength > 0.0)
        m_lengthDesired = lensLength;
      else
        m_lengthDesired = m_defaultLensLength;
      m_anamorphic = false;
      m_manufacturer = "Generic";
    }

    /// <summary>
    /// Returns false and keeps the previous length when the input is zero, negative or NaN.
    /// </summary>
    public bool SetLensLength(double length)
    {
      var successfulSet = false;
      if (length > 0.0)
      {
        m_lengthDesired = length;
        successfulSet = true;
      }
      return successfulSet;
    }
    public double getLensLength()
    {
      return m_lengthDesired;
    }
    public void SetAnamorphicStatus(bool anamorphic)
    {
      m_anamorphic = anamorphic;
    }
    public bool GetAnamorphic()
    {
      return m_anamorphic;
    }
    /// <summary>
    /// Non-positive stretch values are rejected with false. The stretch is kept independently of
    /// the anamorphic flag.
    /// </summary>
    public bool SetAnamorphicStretch(float anamorphicStretch)
    {
      var successfulSet = false;
      if (anamorphicStretch > 0.0)
      {
        m_anamorphicStretch = anamorphicStretch;
        successfulSet = true;
      }
      return successfulSet;
    }
    public float GetAnamorphicStretch()
    {
      return m_anamorphicStretch;
    }
    public string GetManufacturer()
    {
      return m_manufacturer;
    }
  }

  /// <summary>
  /// Prompts for the aspect of a new user reticle (a number or a ratio such as 16:9), picking a color
  /// distinct from the reticles already there so it stands out in the viewport.
  /// </summary>
  internal class NewReticleDialog : Dialog<bool>
  {
    /// <summary>
    /// One shared generator serves both the initial pick and every reroll, so repeated rolls in
    /// quick succession do not repeat.
    /// </summary>
    private static readonly Random s_random = new Random();
    private readonly TextBox m_aspectBox;
    private readonly Button m_colorButton;
    private readonly NumericStepper m_weightStepper;
    /// <summary>
    /// This is a private copy of the existing reticle colors, made once. It is consulted by the
    /// initial pick and by every roll of the dice button.
    /// </summary>
    private readonly List<Color> m_existing;

    public double Aspect { get; private set; }
    public Color ReticleColor { get; private set; }
    public int Weight { get; private set; }

    public NewReticleDialog(double aspect, int weight, IEnumerable<Color> existingColors)
    {
      // A null collection of existing colors is treated as empty. The first color is picked with
      // no current hue to move away from.
      m_existing = new List<Color>(existingColors ?? Array.Empty<Color>());
      Aspect = aspect;
      Weight = weight;
      ReticleColor = PickColor(m_existing, null);

      Title = LOC.STR("Add New Reticle");
      Padding = new Padding(12);
      Resizable = false;

      // The aspect is shown with two decimals in the current culture, so 2.3899 appears as "2.39".
      m_aspectBox = new TextBox
      {
        Text = aspect.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture),
        Width = 90,
        ToolTip = LOC.STR("A number (2.35) or a ratio (16:9, 2.40:1)")
      };

      m_colorButton = new Button
      {
        Image = MakeSwatch(ReticleColor),
        MinimumSize = Size.Empty,
        Width = 34,
        ToolTip = LOC.STR("Reticle color")
      };
      m_colorButton.Click += (sender, e) =>
      {
        // Colors travel as ARGB integers between Eto and System.Drawing for Rhino's color dialog.
        // Cancelling that dialog leaves the color unchanged.
        var current = System.Drawing.Color.FromArgb(ReticleColor.ToArgb());
        if (Dialogs.ShowColorDialog(ref current))
          SetColor(Color.FromArgb(current.ToArgb()));
      };

      // Falls back to a drawn die when the icon resource is missing
      var rollIcon = PanelIcons.Sized(PanelIcons.Load("RandomColor.ico"), 24);
      // The cast to Image lets ?? choose between an Icon and the drawn Bitmap.
      var rollImage = (Image)rollIcon ?? MakeDie();

      var rollButton = new Button
      {
        Image = rollImage,
        MinimumSize = Size.Empty,
        Width = 34,
        ToolTip = LOC.STR("Roll another random color")
      };
      // Passing the current color makes the new hue land at least MinHueChange degrees away from
      // it, so a roll always visibly changes the swatch.
      rollButton.Click += (sender, e) => SetColor(PickColor(m_existing, ReticleColor));

      m_weightStepper = new NumericStepper
      {
        Value = weight,
        MinValue = 0,
        MaxValue = 50,
        DecimalPlaces = 0,
        Increment = 1,
        Width = 60,
        ToolTip = LOC.STR("Line weight in pixels (0 hides the line but keeps the matte)")
      };

      var okButton = new Button { Text = LOC.STR("OK") };
      okButton.Click += (sender, e) => OnOk();

      var cancelButton = new Button { Text = LOC.STR("Cancel") };
      cancelButton.Click += (sender, e) => Close(false);

      // The OK button answers Enter and the Cancel button answers Escape.
      DefaultButton = okButton;
      AbortButton = cancelButton;

      var layout = new DynamicLayout { DefaultSpacing = new Size(8, 8) };
      layout.AddRow(new Label { Text = LOC.STR("Aspect of the new reticle (e.g. 2.35 or 16:9):") });
      layout.AddSeparateRow(m_aspectBox, null);
      layout.AddSeparateRow(new Label { Text = LOC.STR("Color:"), VerticalAlignment = VerticalAlignment.Center }, m_colorButton, rollButton, new Panel { Width = 12 }, new Label { Text = LOC.STR("Weight:"), VerticalAlignment = VerticalAlignment.Center }, m_weightStepper, null);
      layout.AddSeparateRow(null, okButton, cancelButton);
      Content = layout;

      Shown += (sender, e) =>
      {
        // Focusing and selecting the aspect text once the dialog is shown lets a typed value
        // replace the default straight away.
        m_aspectBox.Focus();
        m_aspectBox.SelectAll();
      };
    }

    private void SetColor(Color color)
    {
      ReticleColor = color;
      m_colorButton.Image = MakeSwatch(color);
    }

    private void OnOk()
    {
      // Input that cannot be parsed keeps the dialog open with a warning, and Aspect and Weight
      // stay unchanged.
      if (!ReticleDialog.TryParseAspect(m_aspectBox.Text, out double aspect))
      {
        MessageBox.Show(this, LOC.STR("Please enter an aspect as a number (2.39) or a ratio (16:9)."), Title, MessageBoxType.Warning);
        m_aspectBox.Focus();
        return;
      }

      // The parsed aspect is rounded to two decimals, so 16:9 (1.7777…) is stored as 1.78. The
      // stepper value is rounded to a whole pixel weight.
      Aspect = Math.Round(aspect, 2);
      Weight = (int)Math.Round(m_weightStepper.Value);
      Close(true);
    }

    /// <summary>
    /// Picks a random bright hue at least MinHueChange degrees away from the current color, keeping the
    /// candidate that sits furthest from the existing colors.
    /// </summary>
    internal static Color PickColor(List<Color> existing, Color? current)
    {
      // Grays and very dark colors, with saturation or value at or below 0.2, are ignored. Their
      // hue is meaningless, since ToHsv reports 0 for them.
      var hues = new List<double>();
      foreach (var color in existing)
      {
        ToHsv(color, out double h, out double s, out double v);
        if (s > 0.2 && v > 0.2)
          hues.Add(h);
      }

      double? currentHue = null;
      if (current != null)
      {
        ToHsv(current.Value, out double h, out double s, out double v);
        if (s > 0.2 && v > 0.2)
          currentHue = h;
      }

      var best = -1.0;
      var bestDistance = -1.0;
      // Up to 12 accepted candidates are tried within 500 random draws. Draws too close to the
      // current hue are skipped without counting as picks.
      for (int attempt = 0, picks = 0; attempt < 500 && picks < 12; attempt++)
      {
        double hue = s_random.NextDouble() * 360.0;
        if (currentHue != null && HueDistance(hue, currentHue.Value) < MinHueChange)
          continue;
        picks++;

        // Keep whichever candidate sits furthest from its nearest existing hue
        double nearest = 360.0;
        foreach (var other in hues)
          nearest = Math.Min(nearest, HueDistance(hue, other));

        // The candidate whose nearest existing hue is furthest away wins. For existing hues 0 and
        // 120, a candidate at 240 scores 120 and beats one at 60, which scores 60.
        if (nearest > bestDistance)
        {
          bestDistance = nearest;
          best = hue;
        }

        // With no existing hues, every candidate scores 360, so the first accepted one is kept.
        if (hues.Count == 0)
          break;
      }

      // This path is reached only if no draw was accepted. It uses the hue opposite the current
      // one, so a current hue of 100 gives 280.
      if (best < 0)
        best = ((currentHue ?? 0.0) + 180.0) % 360.0;

      // Bright and saturated, but not washed out
      double saturation = 0.7 + s_random.NextDouble() * 0.25;
      double value = 0.8 + s_random.NextDouble() * 0.2;
      return FromHsv(best, saturation, value);
    }

    private const double MinHueChange = 30.0;

    private static double HueDistance(double a, double b)
    {
      // The distance wraps around the color wheel, so hues 350 and 10 are 20 degrees apart, not
      // 340.
      double d = Math.Abs(a - b) % 360.0;
      return Math.Min(d, 360.0 - d);
    }

    /// <summary>A 20px die: white rounded square, dark outline, five pips.</summary>
    private static Bitmap MakeDie()
    {
      var bmp = new Bitmap(20, 20, PixelFormat.Format32bppRgba);
      using (var g = new Graphics(bmp))
      {
        g.AntiAlias = true;
        // The rounded square is inset by 1.5 px inside the 20 px bitmap so the 1.4 px outline is
        // not clipped.
        var path = GraphicsPath.GetRoundRect(new RectangleF(1.5f, 1.5f, 17f, 17f), 4f);
        g.FillPath(Colors.White, path);
        using (var pen = new Pen(Color.FromArgb(40, 40, 40, 255), 1.4f))
          g.DrawPath(pen, path);

        // The pips use three coordinates: corners at a and c, and the center at b, giving the
        // five-spot face.
        const float a = 5.2f, b = 10f, c = 14.8f;
        var pips = new[]
        {
          new PointF(a, a), new PointF(c, a),
          new PointF(b, b),
          new PointF(a, c), new PointF(c, c)
        };
        foreach (var p in pips)
          g.FillEllipse(Color.FromArgb(30, 30, 30, 255), p.X - 1.7f, p.Y - 1.7f, 3.4f, 3.4f);
      }
      return bmp;
    }

    private static Color FromHsv(double hue, double saturation, double value)
    {
      // This is the sector form of HSV to RGB, with components in 0..1. For example, hue 120 with
      // full saturation and value gives x = 0 in the 120–180 sector, which is pure green.
      double c = value * saturation;
      double x = c * (1.0 - Math.Abs((hue / 60.0) % 2.0 - 1.0));
      double m = value - c;
      double r, g, b;
      if (hue < 60) { r = c; g = x; b = 0; }
      else if (hue < 120) { r = x; g = c; b = 0; }
      else if (hue < 180) { r = 0; g = c; b = x; }
      else if (hue < 240) { r = 0; g = x; b = c; }
      else if (hue < 300) { r = x; g = 0; b = c; }
      else { r = c; g = 0; b = x; }
      return new Color((float)(r + m), (float)(g + m), (float)(b + m), 1f);
    }

    private static void ToHsv(Color color, out double hue, out double saturation, out double value)
    {
      // Eto color channels are 0..1 floats, so value and saturation come out in the same range
      // that PickColor's 0.2 thresholds assume.
      double r = color.R, g = color.G, b = color.B;
      double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
      double delta = max - min;

      value = max;
      saturation = max <= 0 ? 0 : delta / max;

      // Gray inputs have no chroma, so their hue is reported as 0 and their saturation as 0.
      if (delta <= 0)
      {
        hue = 0;
        return;
      }

      // For example, orange (1, 0.5, 0) takes the red branch and gives 60 × 0.5 = 30 degrees.
      if (max == r) hue = 60.0 * (((g - b) / delta) % 6.0);
      else if (max == g) hue = 60.0 * (((b - r) / delta) + 2.0);
      else hue = 60.0 * (((r - g) / delta) + 4.0);

      // The red branch can go negative. For (1, 0, 0.5) it gives -30, which wraps to 330.
      if (hue < 0) hue += 360.0;
    }

    private static Bitmap MakeSwatch(Color color)
    {
      var bmp = new Bitmap(20, 20, PixelFormat.Format32bppRgba);
      using (var g = new Graphics(bmp))
      {
        g.FillRectangle(color, 0, 0, 20, 20);
        // The outline is drawn at 19 so the 1 px border stays inside the 20 px bitmap.
        g.DrawRectangle(Colors.Black, 0, 0, 19, 19);
      }
      return bmp;
    }
  }

  /// <summary>
  /// Loads the icons embedded in the assembly (CameraTools.EmbeddedResources.*) as Eto icons.
  /// </summary>
  internal static class PanelIcons
  {
    private const string Prefix = "CameraTools.EmbeddedResources.";
    private static readonly System.Reflection.Assembly s_assembly = typeof(PanelIcons).Assembly;
    /// <summary>
    /// Resource names are read once when the type initializes, so Load can reject unknown names
    /// without attempting a load.
    /// </summary>
    private static readonly HashSet<string> s_resourceNames = new HashSet<string>(s_assembly.GetManifestResourceNames());

    /// <summary>
    /// Returns null when the resource is absent or fails to load, so every caller must handle null.
    /// MakeButton and Sized both do.
    /// </summary>
    public static Icon Load(string fileName)
    {
      var name = Prefix + fileName;
      if (!s_resourceNames.Contains(name))
        return null;
      try
      {
        return Icon.FromResource(name, s_assembly);
      }
      catch (Exception)
      {
        return null;
      }
    }

    /// <summary>
    /// Shows the fallback text when the icon is null.
    /// </summary>
    public static Button MakeButton(Icon icon, string fallbackText)
    {
      if (icon != null)
        return new Button { Image = icon };
      return new Button { Text = fallbackText };
    }

    public static Button MakeButton(Icon icon, string fallbackText, int iconSize)
    {
      // The minimum size is cleared so the button can shrink to the sized image instead of keeping
      // its default width.
      var sized = Sized(icon, iconSize);
      if (sized != null)
        return new Button { Image = sized, MinimumSize = Size.Empty };
      return new Button { Text = fallbackText };
    }

    /// <summary>
    /// This is Icon.WithSize(int, int), looked up once. It is null where that overload does not
    /// exist, and Sized then returns icons unchanged.
    /// </summary>
    private static readonly System.Reflection.MethodInfo s_withSize =
      typeof(Icon).GetMethod("WithSize", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, new[] { typeof(int), typeof(int) }, null);

    /// <summary>
    /// Icon.WithSize, found by reflection; returns the icon itself where that is unavailable or fails.
    /// </summary>
    public static Icon Sized(Icon icon, int size)
    {
      if (icon == null || s_withSize == null)
        return icon;
      try
      {
        // A null result from the reflected call also falls back to the original icon.
        return (Icon)s_withSize.Invoke(icon, new object[] { size, size }) ?? icon;
      }
      catch (Exception)
      {
        return icon;
      }
    }

    /// <summary>Resizes an icon button's glyph, and sets the button to that size when it shows an image.</summary>
    public static void SetIconSize(Button button, int size)
    {
      // Only Icon images are resized. A Bitmap image keeps its pixels, but the button is still set
      // to size by size.
      if (button.Image is Icon icon)
        button.Image = Sized(icon, size);
      if (button.Image != null)
        button.Size = new Size(size, size);
    }
  }
}
