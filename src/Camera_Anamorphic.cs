/*
 * Command that reads and changes whether the active perspective viewport's watched setup is
 * anamorphic, and its squeeze, through one number prompt that carries an on/off toggle, then
 * writes only the values that changed, reports the result and refreshes the panel.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace CameraTools;

[System.Runtime.InteropServices.Guid("9b63a547-0128-4ed4-a63f-7288559208be")]
public class Camera_Anamorphic : CameraToolsCommand
{
  // The squeeze number range: 1 leaves the image spherical.
  public const double MinSqueeze = 1.0;
  public const double MaxSqueeze = 4.0;

  public Camera_Anamorphic()
  {
    Instance = this;
  }

  ///<summary>The only instance of the Camera_Anamorphic command.</summary>
  public static Camera_Anamorphic Instance { get; private set; }

  public override string EnglishName => "Camera_Anamorphic";

  protected override Result RunCommand(RhinoDoc doc, RunMode mode)
  {
    var watched = GetWatched(doc);
    if (watched == null)
      return Result.Failure;

    bool anamorphic = watched.GetIsAnamorphic();
    double squeeze = watched.GetAnamorphicSqueeze();

    // A checkbox in the command line decides anamorphic versus spherical;
    // entering a number turns anamorphic on at that squeeze.
    var anamorphicToggle = new OptionToggle(anamorphic, "Off", "On");

    var gn = new GetNumber();
    gn.SetCommandPrompt(string.Format(
      "Anamorphic squeeze (anamorphic is {0}; Enter toggles it)",
      anamorphic ? "on" : "off"));
    gn.SetDefaultNumber(Math.Round(squeeze, 2));
    // Passing false makes both limits inclusive, so 1.0 and 4.0 are accepted and anything outside
    // them is refused by the getter.
    gn.SetLowerLimit(MinSqueeze, false);
    gn.SetUpperLimit(MaxSqueeze, false);
    gn.AcceptNothing(true);

    // This is set by any toggle click as well as by a typed number. A later Enter then keeps the
    // toggle as the user left it instead of flipping it.
    bool squeezeChosen = false;
    GetResult result;
    while (true)
    {
      // The options are cleared before the toggle is added again, so each reprompt shows the
      // option once and not a growing list.
      gn.ClearCommandOptions();
      gn.AddOptionToggle("Anamorphic", ref anamorphicToggle);
      result = gn.Get();

      if (result == GetResult.Option)
      {
        // The toggle flipped: reprompt, which redraws its checkbox.
        squeezeChosen = true;
        continue;
      }
      break;
    }

    if (result == GetResult.Number)
    {
      squeeze = gn.Number();
      anamorphicToggle.CurrentValue = true;
      squeezeChosen = true;
    }
    else if (result == GetResult.Nothing)
    {
      // A bare Enter with no toggle click flips the current state. For example, off at 2.0 becomes
      // on at 2.0, because the squeeze is left alone.
      if (!squeezeChosen)
        anamorphicToggle.CurrentValue = !anamorphic;
    }
    else
      return Result.Cancel;

    // The tolerance skips the setter when the squeeze did not really change, as after a bare
    // Enter.
    if (Math.Abs(squeeze - watched.GetAnamorphicSqueeze()) > 0.000001)
      watched.SetAnamorphicSqueeze(squeeze);
    if (anamorphicToggle.CurrentValue != watched.GetIsAnamorphic())
      watched.SetAnamorphic(anamorphicToggle.CurrentValue);

    RhinoApp.WriteLine(watched.GetIsAnamorphic()
      ? string.Format("Anamorphic is on, {0:0.0#}x squeeze.",
          watched.GetAnamorphicSqueeze())
      : "Anamorphic is off (spherical).");

    RefreshPanel(doc);

    return Result.Success;
  }
}
