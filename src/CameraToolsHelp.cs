using System.Diagnostics;
using System.Reflection;
using Rhino;

namespace CameraTools;

// The pages are part of the assembly as embedded resources, so the .rhp needs
// nothing beside itself. They are extracted to the user's temp folder once
// per version and opened there in the default browser, which keeps relative
// links working.
internal static class CameraToolsHelp
{
  private const string ResourcePrefix = "CameraTools.EmbeddedResources.Help.";
  private static string s_folder;

  // "Camera_Tools" -> "camera_tools.html"
  public static string PagePath(string commandName)
  {
    var folder = EnsureExtracted();
    if (folder == null)
      return null;

    string page = Path.Combine(
      folder,
      (commandName ?? "index").ToLowerInvariant() + ".html");
    // Commands without their own page fall back to index.html.
    return File.Exists(page) ? page : Path.Combine(folder, "index.html");
  }

  public static string PageUrl(string commandName)
  {
    string path = PagePath(commandName);
    // Empty string when the pages couldn't be extracted.
    return path == null ? "" : new Uri(path).AbsoluteUri;
  }

  public static void Show(string commandName)
  {
    string path = PagePath(commandName);
    if (path == null || !File.Exists(path))
    {
      RhinoApp.WriteLine("Camera Tools: the help pages couldn't be found.");
      return;
    }

    try
    {
      Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
    catch (Exception e)
    {
      RhinoApp.WriteLine("Camera Tools: couldn't open help ({0}). The page is {1}",
        e.Message, path);
    }
  }

  // The whole page tree is unpacked, so links between the pages keep
  // working; one folder per version keeps them in step with the build.
  private static string EnsureExtracted()
  {
    // Cached after success. A failure leaves it null, so the next call tries again.
    if (s_folder != null)
      return s_folder;

    try
    {
      var assembly = typeof(CameraToolsHelp).Assembly;
      // An assembly with no version shares the folder named "1".
      var version = assembly.GetName().Version?.ToString() ?? "1";
      var folder = Path.Combine(Path.GetTempPath(), "CameraTools Help",
        version);
      Directory.CreateDirectory(folder);

      foreach (var name in assembly.GetManifestResourceNames())
      {
        if (!name.StartsWith(ResourcePrefix, StringComparison.Ordinal))
          continue;

        string relative = name.Substring(ResourcePrefix.Length);
        using var source = assembly.GetManifestResourceStream(name);
        // File.Create overwrites, so the pages are rewritten on the first call of each session.
        using var target = File.Create(Path.Combine(folder, relative));
        source?.CopyTo(target);
      }

      s_folder = folder;
    }
    catch (Exception e)
    {
      RhinoApp.WriteLine("Camera Tools: couldn't prepare the help pages ({0}).",
        e.Message);
    }

    return s_folder;
  }
}
