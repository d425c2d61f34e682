using Rhino;
using Rhino.Commands;

namespace CameraTools;

// Turns the display of the custom mask for the viewport, on/off.
[System.Runtime.InteropServices.Guid("adf15137-2600-4309-9138-ffc1c9dd4b2e")]
public class Camera_ToggleDisplay : CameraToolsCommand
{
  public Camera_ToggleDisplay()
  {
    Instance = this;
  }

  ///<summary>The only instance of the Camera_ToggleDisplay command.</summary>
  public static Camera_ToggleDisplay Instance { get; private set; }

  /// <returns>The command name as it appears on the Rhino command line.</returns>
  public override string EnglishName => "Camera_ToggleDisplay";

  protected override Result RunCommand(RhinoDoc doc, RunMode mode)
  {
    // Toggle flips the mask instead of just adding the viewport, and the resulting state is
    // reported.
    var watched = GetWatched(doc, WatchedViewports.maskDrawStatus.Toggle);
    if (watched == null)
      return Result.Failure;

    RhinoApp.WriteLine("Camera Tools display is {0} in this viewport.",
      watched.GetMaskStatus() ? "on" : "off");
    RefreshPanel(doc);
    return Result.Success;
  }
}
