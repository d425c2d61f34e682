/*
 * Command that asks for a lens length for the active perspective viewport's watched setup. It
 * stores a changed value and calls WatchedViewports.UpdateLenses, then turns the mask display on
 * and refreshes the panel.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace CameraTools;

[System.Runtime.InteropServices.Guid("9165b003-24f3-4fb0-bc5b-d8d3ec6b6738")]
public class Camera_Lens : CameraToolsCommand
{
  public Camera_Lens()
  {
    Instance = this;
  }

  ///<summary>The only instance of the Camera_Lens command.</summary>
  public static Camera_Lens Instance { get; private set; }

  public override string EnglishName => "Camera_Lens";

  protected override Result RunCommand(RhinoDoc doc, RunMode mode)
  {
    var watched = this.GetWatched(doc);
    if (watched == null)
      return Result.Failure;

    double lens = Math.Round(watched.GetCurrentViewportLensLength(), 1);

    GetNumber gn = new GetNumber();
    gn.SetCommandPrompt(string.Format("Lens length for {0} camera", watched.GetCameraName()));

    // A current length of zero or less gives the prompt no default.
    if (lens > 0.0)
      gn.SetDefaultNumber(lens);
    // Passing true makes the limit strict, so zero itself is refused.
    gn.SetLowerLimit(0.0, true);
    gn.AcceptNothing(true);

    GetResult result = gn.Get();

    if (gn.CommandResult() != Result.Success)
      return gn.CommandResult();

    // A bare Enter yields the rounded current length, which then fails the change test below, so
    // nothing is stored.
    double val = result == GetResult.Number ? gn.Number() : lens;

    if (val > 0.0 && Math.Abs(val - lens) > 1e-9)
    {
      watched.SetLensLength(val);
      WatchedViewports.UpdateLenses();
    }

    // This runs whether or not the length changed.
    watched.SetMaskStatus(true);
    RefreshPanel(doc);

    return Result.Success;
  }
}
