/*
 * Command that flips common headroom on the active perspective viewport's watched setup, adding
 * the viewport to the watch list first when needed, then prints the new state and refreshes the
 * panel.
 */
using Rhino;
using Rhino.Commands;

namespace CameraTools;

[System.Runtime.InteropServices.Guid("30b12f9f-69ad-4723-a7ae-359b6b9db836")]
public class Camera_CommonHeadroom : CameraToolsCommand
{
  public Camera_CommonHeadroom()
  {
    Instance = this;
  }

  ///<summary>The only instance of the Camera_CommonHeadroom command.</summary>
  public static Camera_CommonHeadroom Instance { get; private set; }

  public override string EnglishName => "Camera_CommonHeadroom";

  protected override Result RunCommand(RhinoDoc doc, RunMode mode)
  {
    var watched = GetWatched(doc);
    if (watched == null)
      return Result.Failure;

    bool on = watched.ToggleCommonHeadroom();
    RhinoApp.WriteLine("Common headroom is {0}.", on ? "on" : "off");

    RefreshPanel(doc);

    return Result.Success;
  }
}
