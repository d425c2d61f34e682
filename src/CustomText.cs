/*
 * Turns user-entered text into display text for a watched viewport in three passes. Camera
 * placeholders in braces are replaced with values read from the viewport. Each %<…>% tag is then
 * passed to Rhino's text-field parser, which is looked up by reflection. Finally, each [[a/b]]
 * fraction is rewritten with superscript and subscript characters. Because placeholders are
 * replaced first, any tag syntax inside an inserted value, such as a camera name, is evaluated
 * too.
 */
using System.Text.RegularExpressions;
using Eto.Drawing;
using Rhino;

namespace CameraTools;

/// <summary>
/// Custom viewport and toolbar text. Supports:
/// <list type="bullet">
///   <item><c>{Lens}</c>, <c>{LensType}</c>, <c>{LensMult}</c>, <c>{Manufacturer}</c>, <c>{Model}</c>, <c>{Aspect}</c>, <c>{Height}</c> — camera placeholders.</item>
///   <item><c>%&lt;…&gt;%</c> — any Rhino text tag (e.g. <c>%&lt;Date&gt;%</c>).</item>
///   <item><c>[[super/sub]]</c> — fraction rendered with superscript / subscript digits.</item>
/// </list>
/// </summary>
public static class CustomText
{
    /// <summary>
    /// The three strings are parallel tables: the character at index i here maps to the character
    /// at the same index in each table below, so '2' at index 2 becomes '²' or '₂'.
    /// </summary>
    private const string Digits = "0123456789+-=()";
    private const string SuperDigits = "⁰¹²³⁴⁵⁶⁷⁸⁹⁺⁻⁼⁽⁾";
    private const string SubDigits = "₀₁₂₃₄₅₆₇₈₉₊₋₌₍₎";

    /// <summary>
    /// Each entry pairs a token with a short description, and the tokens match those substituted in
    /// ReplacePlaceholders.
    /// </summary>
    public static readonly string[][] Placeholders =
    {
        new[] {"{Lens}", "Lens length, e.g. 24.0mm"},
        new[] {"{LensType}", "Spherical, or Anamorphic 2.0x"},
        new[] {"{LensMult}", "Lens multiplier"},
        new[] {"{Manufacturer}", "Camera manufacturer"},
        new[] {"{Model}", "Camera model"},
        new[] {"{Aspect}", "Camera gate aspect, e.g. 1.33 : 1"},
        new[] {"{Height}", "Camera height (measured while the Camera height text is shown)"},
    };

    /// <summary>
    /// The lazy match keeps "%&lt;A&gt;% %&lt;B&gt;%" as two tags rather than one, and Singleline
    /// lets a tag span line breaks.
    /// </summary>
    private static readonly Regex s_field = new Regex("%<.*?>%", RegexOptions.Singleline);
    /// <summary>
    /// The numerator stops at the first slash, while the denominator may contain slashes: "[[1/2]]"
    /// becomes "¹⁄₂".
    /// </summary>
    private static readonly Regex s_fraction = new Regex(@"\[\[([^\]/]+)/([^\]]+)\]\]");

    // RhinoApp.ParseTextField overloads differ between Rhino versions; resolve whichever
    // this Rhino version offers, preferring the 4-argument one.
    private static readonly System.Reflection.MethodInfo s_parse4 =
        typeof(RhinoApp).GetMethod("ParseTextField", new[] { typeof(string), typeof(Rhino.DocObjects.RhinoObject), typeof(Rhino.DocObjects.RhinoObject), typeof(Rhino.DocObjects.InstanceObject) });
    /// <summary>
    /// When neither overload exists, both fields are null and tags are left as typed.
    /// </summary>
    private static readonly System.Reflection.MethodInfo s_parse3 =
        typeof(RhinoApp).GetMethod("ParseTextField", new[] { typeof(string), typeof(Rhino.DocObjects.RhinoObject), typeof(Rhino.DocObjects.RhinoObject) });

    /// <summary>Resolve all custom-text syntax for a watched viewport. Safe to call every frame.</summary>
    public static string Resolve(string? text, WatchedViewport? watched, RhinoDoc? doc)
    {
        // Null or empty input is returned unchanged.
        if (string.IsNullOrEmpty(text)) return text!;

        text = ReplacePlaceholders(text, watched, doc);

        // %<…>% Rhino text tags.
        text = s_field.Replace(text, m => EvaluateField(m.Value));
        // [[super/sub]] fractions.
        text = s_fraction.Replace(text, m => Superscript(m.Groups[1].Value) + "⁄" + Subscript(m.Groups[2].Value));
        return text;
    }

    private static string ReplacePlaceholders(string text, WatchedViewport? watched, RhinoDoc? doc)
    {
        // Without a viewport, or without any brace in the text, there is nothing to substitute.
        if (watched == null || text.IndexOf('{') < 0) return text;

        var camera = watched.GetCamera();
        var height = watched.GetCameraHeight();
        // "{Lens}" never matches inside "{LensType}" because of the closing brace. A squeeze of 2
        // formats as "2.0" and 1.33 as "1.33".
        return text
            .Replace("{Lens}", watched.GetLensLength().ToString("0.0") + "mm")
            .Replace("{LensType}", watched.GetIsAnamorphic()
                ? "Anamorphic " + watched.GetAnamorphicSqueeze().ToString("0.0#") + "x"
                : "Spherical")
            .Replace("{LensMult}", watched.GetLensMultiplier().ToString("0.00"))
            .Replace("{Manufacturer}", camera?.Manufacturer ?? "")
            .Replace("{Model}", camera?.Name ?? "")
            .Replace("{Aspect}", watched.GetGateAspect().ToString("0.00") + " : 1")
            .Replace("{Height}", height.HasValue ? DistanceText.Format(doc, height.Value) : "");
    }

    /// <summary>Evaluate a Rhino text tag, returning the literal text on any failure.</summary>
    private static string EvaluateField(string field)
    {
        try
        {
            object? result = null;
            if (s_parse4 != null)
                result = s_parse4.Invoke(null, new object?[] { field, null, null, null });
            else if (s_parse3 != null)
                result = s_parse3.Invoke(null, new object?[] { field, null, null });

            // A non-string result falls through to the literal tag.
            if (result is string resolved) return resolved;
        }
        catch { }
        // Any exception thrown by the parser is swallowed, so a bad tag is shown verbatim.
        return field;
    }

    private static string Superscript(string s) => Map(s, SuperDigits);
    private static string Subscript(string s) => Map(s, SubDigits);

    private static string Map(string s, string table)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        // Characters missing from Digits, such as letters, are copied through unchanged.
        var trimmed = s.Trim();
        foreach (var ch in trimmed)
        {
            int index = Digits.IndexOf(ch);
            sb.Append(index >= 0 ? table[index] : ch);
        }
        return sb.ToString();
    }
}
