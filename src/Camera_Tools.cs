using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace CameraTools;

///<summary>
/// <para>Every Rhino command added by a plug-in must have a unique class which</para>
/// <para>derives from Rhino.Commands.Command.</para>
///</summary>
[System.Runtime.InteropServices.Guid("7a3093ef-7161-4f89-926c-1d09bdf0b7e0")]
public class Camera_Tools : CameraToolsCommand
{
  public Camera_Tools()
  {
    // Rhino only creates one instance of each command class defined in a
    // plug-in, so it is ok to store a static reference in the command that
    // will be valid for the lifetime of the plug-in.
    // Instance should be set in each command constructor.
    Instance = this;
  }

  ///<summary>The only instance of the Camera_Tools command.</summary>
  public static Camera_Tools Instance { get; private set; }

  public override string EnglishName => "Camera_Tools";

  protected override Result RunCommand(RhinoDoc doc, RunMode mode)
  {
    // A scripted run opens no panel and succeeds without doing anything.
    if (mode == RunMode.Scripted)
    {
      return Result.Success;
    }
    else
    {
      Panels.OpenPanel(ReticleDialog.PanelID);
      var p = Panels.GetPanel<ReticleDialog>(RhinoDoc.ActiveDoc);
      if (p != null)
      {
        // Event watching starts only once the panel exists for the active document.
        CameraEventHandler.Instance.SetEventWatcher(true);
        p.RefreshPanel();
      }
      return Result.Success;
    }
  }
}
