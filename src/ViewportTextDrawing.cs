using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace CameraTools;

internal static class ViewportTextDrawing
{
    /// Approximate height of a Rhino viewport's name bar; the top row sits below it by default.
    private const int ViewportTitleHeight = 30;

    /// <summary>
    /// This cache has no size limit or eviction, so it holds one entry per distinct font and size
    /// pair used in the session.
    /// </summary>
    private static readonly Dictionary<string, TextMetrics> s_metrics = new();

    /// Measured vertical extents of a font at a given size.
    private struct TextMetrics
    {
        public double Top;
        public double Bottom;
        public double Height => Bottom - Top;
    }

    /// One contiguous run of identically-styled text on a line.
    private class Segment
    {
        public string Text = "", Font = "";
        public Color Color;
        public int Size;
        public bool Bold, Underline;
    }

    /// Resolved text for one item, or <c>null</c> when it should not show (no data, etc.).
    internal static string? ItemText(ViewportTextItem item, WatchedViewport watched, RhinoDoc? doc)
    {
        var camera = watched.GetCamera();
        switch (item.Kind)
        {
            case ViewportTextKind.Lens:
                return "Lens: " + watched.GetLensLength().ToString("0.0") + "mm";
            case ViewportTextKind.LensMultiplier:
                return "Lens mult: " + watched.GetLensMultiplier().ToString("0.00");
            case ViewportTextKind.LensType:
                return watched.GetIsAnamorphic()
                    ? "Anamorphic " + watched.GetAnamorphicSqueeze().ToString("0.0#") + "x"
                    : "Spherical";
            case ViewportTextKind.CameraManufacturer:
                return camera?.Manufacturer;
            case ViewportTextKind.CameraModel:
                return camera?.Name;
            case ViewportTextKind.Height:
            {
                // Hidden until the height has been measured.
                double? height = watched.GetCameraHeight();
                return height.HasValue ? "Height: " + DistanceText.Format(doc, height.Value) : null;
            }
            case ViewportTextKind.Custom:
                return CustomText.Resolve(item.Text, watched, doc);
            case ViewportTextKind.CameraLock:
                return LockText(watched, doc);
            default:
                return null;
        }
    }

    /// Logical-pixel height (top/bottom extents) of the text Rhino actually renders.
    private static TextMetrics Measure(DisplayPipeline display, int size, string font)
    {
        string key = font + "|" + size;
        if (s_metrics.TryGetValue(key, out var cached)) return cached;

        // This is the fallback when measuring fails or gives zero height; for size 12 it spans 0
        // to 14.4.
        var m = new TextMetrics { Top = 0.0, Bottom = size * 1.2 };
        try
        {
            // A glyph pair with an ascender and a descender measures the full extents.
            var rect = display.Measure2dText("Hg", new Point2d(0.0, 0.0), false, 0.0, size, font);
            if (rect.Height > 0) m = new TextMetrics { Top = rect.Top, Bottom = rect.Bottom };
        }
        catch { }
        // The fallback is cached as well, so a failed measurement is never retried for that font
        // and size.
        s_metrics[key] = m;
        return m;
    }

    /// Logical-pixel width of <paramref name="text"/> as Rhino will render it.
    private static double MeasureWidth(DisplayPipeline display, string text, int size, string font)
    {
        if (string.IsNullOrEmpty(text)) return 0.0;
        try
        {
            var rect = display.Measure2dText(text, new Point2d(0.0, 0.0), false, 0.0, size, font);
            if (rect.Width > 0) return rect.Width;
        }
        catch { }
        // Measurement unavailable — estimate from the character count.
        return text.Length * size * 0.55;
    }

    /// Draw a string, faking bold with a one-pixel offset pass (RhinoCommon has no bold flag).
    private static void DrawText(DisplayPipeline display, string text, Color color, Point2d point, int size, string? font, bool bold)
    {
        display.Draw2dText(text, color, point, false, size, font);
        if (bold)
        {
            // The bold offset grows with the font size: size 12 gives 1 pixel, and size 44 gives
            // 2.
            double offset = System.Math.Max(1.0, System.Math.Round(size / 22.0));
            display.Draw2dText(text, color, new Point2d(point.X + offset, point.Y), false, size, font);
        }
    }

    /// Status text for the camera-lock feature, listing whichever of height / level are locked.
    internal static string? LockText(WatchedViewport watched, RhinoDoc? doc)
    {
        if (!watched.AnyLock) return null;
        var parts = new List<string>();
        if (watched.GetLockHeight())
            parts.Add("Height " + DistanceText.Format(doc, watched.GetLockedHeight()));
        if (watched.GetLockLevel())
            parts.Add("Level");
        // If AnyLock is set but neither the height nor the level lock is on, the result is
        // "Locked: " with nothing after it.
        return "Locked: " + string.Join(", ", parts);
    }

    /// <summary>Draw the configured viewport text. Consecutive same-position items share one line.</summary>
    public static void DrawViewportText(
        DisplayPipeline display,
        System.Drawing.Rectangle bounds,
        WatchedViewport watched,
        RhinoDoc doc,
        ViewportTextKind? onlyKind = null)
    {
        var settings = watched.GetTextSettings();
        int padding = settings.Padding;
        string fallbackFont = string.IsNullOrWhiteSpace(settings.FontFace) ? ViewportTextSettings.DefaultFont : settings.FontFace!;
        string separator = settings.Separator ?? " - ";

        // Position → ordered list of lines → ordered items on that line.
        var layout = new Dictionary<ViewportTextPosition, List<List<Segment>>>();
        foreach (var item in settings.Items)
        {
            // Reticle aspect labels are drawn inside each reticle by DrawAspectLabel, not in the
            // corner layout.
            if (item.Kind == ViewportTextKind.Aspect) continue;
            if (onlyKind != null && item.Kind != onlyKind) continue;
            // Height visibility follows the viewport's own show-height toggle and ignores the
            // item's Show flag.
            if (item.Kind == ViewportTextKind.Height ? !watched.GetShowHeight() : !item.Show) continue;

            string? text = ItemText(item, watched, doc);
            // Items with no data produce no line, so a later SameLine item joins the previous item
            // that did produce text.
            if (string.IsNullOrEmpty(text)) continue;

            if (!layout.TryGetValue(item.Position, out var lines))
                layout[item.Position] = lines = new List<List<Segment>>();

            var color = Color.FromArgb(item.Color);
            bool itemStyled = !string.IsNullOrWhiteSpace(item.FontFace);
            string font = itemStyled ? item.FontFace! : fallbackFont;
            bool bold = itemStyled ? item.Bold : settings.Bold;
            bool underline = itemStyled ? item.Underline : settings.Underline;

            // A newline in the text always starts a new line; "Same line" joins the first piece.
            var pieces = text.Replace("\r", "").Split('\n');
            for (int i = 0; i < pieces.Length; i++)
            {
                var segment = new Segment { Text = pieces[i], Color = color, Size = item.Size, Font = font, Bold = bold, Underline = underline };
                // SameLine on the first item at a position has no line to join, so it starts a new
                // line with no separator.
                if (i == 0 && item.SameLine && lines.Count > 0)
                {
                    segment.Text = separator + segment.Text;
                    lines[lines.Count - 1].Add(segment);
                }
                else
                {
                    lines.Add(new List<Segment> { segment });
                }
            }
        }

        foreach (var (position, lines) in layout)
        {
            bool above = ViewportTextSettings.IsTop(position);
            double edge = above
                ? bounds.Top + padding
                : bounds.Bottom - padding;
            // This position sits under the viewport name bar.
            if (position == ViewportTextPosition.TopLeftBelowTitle) edge += ViewportTitleHeight;

            if (above)
            {
                double y = edge;
                foreach (var line in lines)
                    y += DrawLine(display, line, position, bounds, padding, y, topEdge: true);
            }
            else
            {
                // Start at the bottom edge and grow upward, keeping the last line on the edge.
                double y = edge;
                // Lines are drawn from last to first so that the last configured line sits on the
                // bottom edge and earlier lines stack above it.
                for (int i = lines.Count - 1; i >= 0; i--)
                    y -= DrawLine(display, lines[i], position, bounds, padding, y, topEdge: false);
            }
        }
    }

    /// Draw one line and return its height. <paramref name="edgeY"/> is the top edge of the band
    /// (for top positions) or the bottom edge (for bottom positions).
    private static double DrawLine(DisplayPipeline display, List<Segment> line, ViewportTextPosition position, System.Drawing.Rectangle bounds, int padding, double edgeY, bool topEdge)
    {
        // The line is tall enough for its tallest glyphs; every segment shares the one baseline.
        double lineHeight = 0.0;
        double totalWidth = 0.0;
        var widths = new double[line.Count];
        var heights = new TextMetrics[line.Count];
        for (int i = 0; i < line.Count; i++)
        {
            heights[i] = Measure(display, line[i].Size, line[i].Font);
            widths[i] = MeasureWidth(display, line[i].Text, line[i].Size, line[i].Font);
            // Segments in one line may differ in size and font, so the tallest one sets the line
            // height.
            lineHeight = System.Math.Max(lineHeight, heights[i].Height);
            totalWidth += widths[i];
        }

        double x = bounds.Left + padding;
        if (position == ViewportTextPosition.TopCenter || position == ViewportTextPosition.BottomCenter)
            x = bounds.Left + (bounds.Width - totalWidth) / 2.0;
        else if (position == ViewportTextPosition.TopRight || position == ViewportTextPosition.BottomRight)
            x = bounds.Right - padding - totalWidth;

        // For top positions the baseline sits one line height below the edge; for bottom positions
        // it sits on the edge itself.
        double baseline = topEdge ? edgeY + lineHeight : edgeY;

        for (int i = 0; i < line.Count; i++)
        {
            // Anchor each segment's bottom edge at the shared baseline, so segments with
            // differing metrics line up.
            var m = heights[i];
            // The text is drawn with its top at baseline minus Bottom, so the measured bottom
            // extent lands on the baseline.
            DrawText(display, line[i].Text, line[i].Color, new Point2d(x, baseline - m.Bottom), line[i].Size, line[i].Font, line[i].Bold);

            // Underline goes a touch above the baseline, across the drawn run's width.
            if (line[i].Underline && widths[i] > 0)
            {
                // For a 20-pixel line height, the underline sits 2.4 pixels above the baseline,
                // rounded to 2.
                int underlineY = (int)System.Math.Round(baseline - m.Height * 0.12);
                // The underline thickness is at least 1; size 28 gives 2.
                float thick = (float)System.Math.Max(1.0, System.Math.Round(line[i].Size / 14.0));
                display.Draw2dLine(
                    new System.Drawing.Point((int)System.Math.Round(x), underlineY),
                    new System.Drawing.Point((int)System.Math.Round(x + widths[i]), underlineY),
                    line[i].Color, thick);
            }
            x += widths[i];
        }
        // The returned height includes 15% extra spacing, so lines after the first step by
        // lineHeight × 1.15.
        return lineHeight * 1.15;
    }

    /// Numeric aspect label inside a reticle's lower-left corner; optional bold per text settings.
    public static void DrawAspectLabel(
        DisplayPipeline display,
        System.Drawing.Rectangle frame,
        Reticle reticle,
        ViewportTextSettings settings)
    {
        if (frame.Width <= 0 || frame.Height <= 0) return;
        int size = settings.Size;
        string font = string.IsNullOrWhiteSpace(settings.FontFace) ? ViewportTextSettings.DefaultFont : settings.FontFace!;
        int lineWeight = System.Math.Max(0, reticle.GetReticleLineWeight());
        var m = Measure(display, size, font);
        // The label is lifted clear of the reticle's frame line by 10 pixels plus the line weight;
        // a negative line weight is clamped to 0 just above.
        double baseline = frame.Bottom - 10 - lineWeight - m.Bottom;
        var point = new Point2d(frame.Left + 8 + lineWeight, baseline);
        DrawText(display, reticle.GetAspect().ToString("0.00") + " : 1",
            reticle.GetReticleSystemColor(), point, size, font, settings.Bold);
    }
}
