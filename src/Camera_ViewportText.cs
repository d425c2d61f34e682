using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace CameraTools;

// Toggles, or with no argument edits, the text drawn in the active viewport.
[System.Runtime.InteropServices.Guid("bab89b13-7d0e-48c6-83f2-af843ea7fcd1")]
public class Camera_ViewportText : CameraToolsCommand
{
  public Camera_ViewportText()
  {
    Instance = this;
  }

  public static Camera_ViewportText Instance { get; private set; }

  public override string EnglishName => "Camera_ViewportText";

  protected override Result RunCommand(RhinoDoc doc, RunMode mode)
  {
    var watched = GetWatched(doc);
    if (watched == null)
      return Result.Failure;

    // Interactive runs (menu, toolbar, typed): edit the text. A scripted run
    // just flips the display, so macros can toggle it back off.
    if (mode != RunMode.Scripted)
    {
      // Modal, so the panel refresh below sees the edited text.
      new ViewportTextDialog(watched).ShowModal(RhinoEtoApp.MainWindow);
      RefreshPanel(doc);
      return Result.Success;
    }

    // The scripted path flips the setting without refreshing the panel.
    watched.SetShowText(!watched.GetShowText());
    RhinoApp.WriteLine("Viewport text is {0}.",
      watched.GetShowText() ? "on" : "off");
    return Result.Success;
  }
}
