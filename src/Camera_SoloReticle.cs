/*
 * Holds two commands. Camera_SoloReticle solos one reticle or the camera gate, chosen in a list
 * dialog or at the command line, or ends an active solo. Camera_SoloOff ends an active solo
 * directly. Both end solo with EndSolo(true), finish by refreshing the panel and return Nothing
 * only when there is nothing to do.
 */
using Rhino;
using Rhino.Commands;
using System.Collections.Generic;
using R = Rhino.UI.LOC;

namespace CameraTools
{
    // Show just one reticle: the rest are removed from the viewport and the viewport is resized to fit it. Any resize
    // of the viewport turns it off; otherwise OFF puts the rest back.
    public class Camera_SoloReticle : CameraToolsCommand
    {
        public Camera_SoloReticle()
        {
            Instance = this;
        }

        public static Camera_SoloReticle Instance { get; private set; }

        public override string EnglishName => "Camera_SoloReticle";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            WatchedViewport watched = GetWatched(doc);
            if (watched == null)
            {
                return Result.Failure;
            }

            // A non-null solo reticle means solo is already active. This decides whether the Off
            // choice is offered in either input path.
            bool engaged = watched.GetSoloReticle() != null;
            Reticle chosen = null;
            bool off = false;

            if (mode == RunMode.Interactive)
            {
                // The gate comes first, followed by the added reticles, so the gate can be soloed
                // like any other reticle.
                List<Reticle> all = new List<Reticle> { watched.GetGateReticle() };
                all.AddRange(ReticlePicker.Added(watched));
                ReticleListDialog dlg = new ReticleListDialog(
                    R.STR("Solo Reticle"),
                    R.STR("Show only one reticle (or the camera gate) and resize the viewport to its aspect. Resizing the viewport ends solo."),
                    R.STR("OK"), all, watched, false, watched.GetSoloReticle(), engaged, null, false);
                if (!dlg.ShowModal(Rhino.UI.RhinoEtoApp.MainWindow))
                {
                    return Result.Cancel;
                }
                off = dlg.TurnOff;
                // TurnOff takes precedence over any selection. An empty selection leaves chosen
                // null, so nothing changes, yet the command still reports Success.
                chosen = (!off && dlg.Selected.Count > 0) ? dlg.Selected[0] : null;
            }
            else
            {
                // The same "Off" value goes into both of the last two arguments while solo is
                // active, and null into both when it is not.
                ReticlePicker.Choice c = ReticlePicker.Ask(watched, "Reticle to solo", true,
                    engaged ? "Off" : null, engaged ? "Off" : null);
                if (c.Cancelled)
                {
                    return Result.Cancel;
                }
                // The off branch is tested first, so a null Reticle that comes with the Off choice
                // is never passed to Solo.
                off = c.Option == "Off";
                chosen = c.Reticle;
            }

            if (off)
            {
                watched.EndSolo(true);
                RhinoApp.WriteLine("Solo is off.");
            }
            else if (chosen != null)
            {
                watched.Solo(chosen);
                // Two messages are used here: the gate one has no placeholder, so the aspect
                // argument is only shown for ordinary reticles.
                RhinoApp.WriteLine(chosen.GetIsCameraGate()
                    ? "Soloing the camera gate."
                    : "Soloing the {0:0.00} : 1 reticle.", chosen.GetAspect());
            }

            RefreshPanel(doc);
            return Result.Success;
        }
    }

    /// <summary>
    /// A shortcut to the Off choice of Camera_SoloReticle, with no prompt at all.
    /// </summary>
    public class Camera_SoloOff : CameraToolsCommand
    {
        public Camera_SoloOff()
        {
            Instance = this;
        }

        public static Camera_SoloOff Instance { get; private set; }

        public override string EnglishName => "Camera_SoloOff";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            WatchedViewport watched = GetWatched(doc);
            if (watched == null)
            {
                return Result.Failure;
            }
            // With nothing soloed, the command ends with Result.Nothing and no panel refresh.
            if (watched.GetSoloReticle() == null)
            {
                RhinoApp.WriteLine("Nothing is soloed in this viewport.");
                return Result.Nothing;
            }

            // This passes true, as the Off choice in Camera_SoloReticle does, whereas
            // Camera_ToggleReticle ends solo with false.
            watched.EndSolo(true);
            RhinoApp.WriteLine("Solo is off.");
            RefreshPanel(doc);
            return Result.Success;
        }
    }
}
