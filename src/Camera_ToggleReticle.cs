/*
 * Shows or hides reticles and switches the camera gate. Interactive runs go through ShowWindow, a
 * tick-list dialog covering the gate and every added reticle at once. Scripted runs flip a single
 * reticle picked with ReticlePicker.Ask. Both paths end any solo without restoring what it
 * removed, apply the change, switch the mask on if it was off and refresh the panel.
 */
using Rhino;
using Rhino.Commands;
using System.Collections.Generic;
using R = Rhino.UI.LOC;

namespace CameraTools
{
    // Shows / hides the non-gate reticles and switches the camera gate on or off. With the gate off the reticles fill the viewport instead.
    public class Camera_ToggleReticle : CameraToolsCommand
    {
        public Camera_ToggleReticle()
        {
            Instance = this;
        }

        public static Camera_ToggleReticle Instance { get; private set; }

        public override string EnglishName => "Camera_ToggleReticle";

        // The gate first, then the added reticles; ticked to show. The gate's tick is its gate-enabled state.
        private static Result ShowWindow(RhinoDoc doc, WatchedViewport watched)
        {
            List<Reticle> all = new List<Reticle> { watched.GetGateReticle() };
            all.AddRange(ReticlePicker.Added(watched));

            // The initial ticks come from GetNormalVisible rather than GetVisible.
            List<Reticle> visible = new List<Reticle>();
            foreach (Reticle r in all)
            {
                if (watched.GetNormalVisible(r))
                {
                    visible.Add(r);
                }
            }

            ReticleListDialog dlg = new ReticleListDialog(
                R.STR("Show / Hide Reticles"),
                R.STR("Tick the reticles to show. The camera gate's tick turns the gate on or off; with it off, the shown reticles fill the viewport."),
                R.STR("OK"), all, watched, true, null, false, visible, true);
            // Cancelling returns before EndSolo, so an active solo survives a cancelled dialog.
            if (!dlg.ShowModal(Rhino.UI.RhinoEtoApp.MainWindow))
            {
                return Result.Cancel;
            }

            watched.EndSolo(false); // don't put back what Solo removed; reticles are about to be shown or hidden
            // Every listed reticle is written back, so anything left unticked becomes hidden.
            foreach (Reticle r in all)
            {
                bool shown = dlg.Selected.Contains(r);
                if (r.GetIsCameraGate())
                {
                    // The gate's state is set only when it differs from its tick, which avoids a
                    // redundant SetGateEnabled call.
                    if (watched.GetGateEnabled() != shown)
                    {
                        watched.SetGateEnabled(shown);
                    }
                }
                else
                {
                    r.SetVisible(shown);
                }
            }

            // Refit runs once after all changes. The mask is then forced on, so the result shows
            // even if masking had been off.
            watched.Refit();
            if (!watched.GetMaskStatus())
            {
                watched.SetMaskStatus(true);
            }
            RefreshPanel(doc);
            return Result.Success;
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            WatchedViewport watched = GetWatched(doc);
            if (watched == null)
            {
                return Result.Failure;
            }

            if (mode == RunMode.Interactive)
            {
                return ShowWindow(doc, watched);
            }

            ReticlePicker.Choice c = ReticlePicker.Ask(watched, "Reticle to show or hide", true, null, null);
            if (c.Cancelled)
            {
                return Result.Cancel;
            }

            watched.EndSolo(false); // don't put back what Solo removed

            // The gate branch only flips the gate-enabled state and does not call Refit. The
            // reticle branch flips that one reticle's visibility, then refits.
            if (c.Reticle.GetIsCameraGate())
            {
                watched.SetGateEnabled(!watched.GetGateEnabled());
                RhinoApp.WriteLine("The camera gate is {0}.", watched.GetGateEnabled() ? "on" : "off");
            }
            else
            {
                c.Reticle.SetVisible(!c.Reticle.GetVisible());
                watched.Refit();
                RhinoApp.WriteLine("The {0:0.00} : 1 reticle is {1}.", c.Reticle.GetAspect(), c.Reticle.GetVisible() ? "shown" : "hidden");
            }

            // Both branches share this step, which turns the mask on when it is off.
            if (!watched.GetMaskStatus())
            {
                watched.SetMaskStatus(true);
            }
            RefreshPanel(doc);
            return Result.Success;
        }
    }
}
