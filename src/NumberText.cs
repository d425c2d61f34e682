using System.Globalization;

namespace CameraTools;

// Locale-safe number text handling for the viewport's edit boxes.
internal static class NumberText
{
  // Parses a number the user typed or that was put into a text box.
  // The current culture's format is tried first and the invariant one after
  // it, so a dot works as the decimal point whatever the language, and a
  // comma still works where the culture uses one.
  public static bool TryParse(string text, out double value)
  {
    // Whitespace-only or empty input fails with value 0. Trimming lets a pasted value with
    // surrounding spaces still parse.
    value = 0;
    if (string.IsNullOrWhiteSpace(text))
      return false;
    text = text.Trim();
    return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
      || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
  }
}
