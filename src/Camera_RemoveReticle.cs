/*
 * Removes added reticles from the watched viewport: the candidates are the list that
 * ReticlePicker.Added returns. Interactively a list dialog lets the user tick several; otherwise
 * ReticlePicker.Ask picks one, or every candidate through its "All" option. The chosen reticles
 * are removed one by one, a summary is printed, and the viewport is refitted and the panel
 * refreshed.
 */
using Rhino;
using Rhino.Commands;
using System.Collections.Generic;
using R = Rhino.UI.LOC;

namespace CameraTools
{
    public class Camera_RemoveReticle : CameraToolsCommand
    {
        public Camera_RemoveReticle()
        {
            Instance = this;
        }

        public static Camera_RemoveReticle Instance { get; private set; }

        public override string EnglishName => "Camera_RemoveReticle";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            WatchedViewport watched = GetWatched(doc);
            if (watched == null)
            {
                return Result.Failure;
            }

            List<Reticle> added = ReticlePicker.Added(watched);
            // An empty candidate list ends the command with Result.Nothing rather than Failure,
            // before any dialog or prompt appears.
            if (added.Count == 0)
            {
                RhinoApp.WriteLine("This viewport has no added reticles to remove.");
                return Result.Nothing;
            }

            List<Reticle> toRemove = new List<Reticle>();
            if (mode == RunMode.Interactive)
            {
                // When exactly one reticle is a candidate, it is passed to the dialog in the slot
                // that otherwise gets null.
                ReticleListDialog dlg = new ReticleListDialog(
                    R.STR("Remove Reticles"),
                    R.STR("Tick the reticles to remove from this viewport."),
                    R.STR("Remove"), added, watched, true, added.Count == 1 ? added[0] : null, false, null, false);
                if (!dlg.ShowModal(Rhino.UI.RhinoEtoApp.MainWindow))
                {
                    return Result.Cancel;
                }
                // Selected may be empty. The loop then removes nothing and the message reads
                // "Removed 0 reticles."
                toRemove.AddRange(dlg.Selected);
            }
            else
            {
                ReticlePicker.Choice c = ReticlePicker.Ask(watched, "Reticle to remove", false, "All", null);
                if (c.Cancelled)
                {
                    return Result.Cancel;
                }
                // "All" takes every candidate. Any other choice removes just the single reticle
                // the picker returned.
                if (c.Option == "All")
                {
                    toRemove.AddRange(added);
                }
                else
                {
                    toRemove.Add(c.Reticle);
                }
            }

            foreach (Reticle r in toRemove)
            {
                watched.RemoveReticle(r);
            }
            // Only a count of exactly one prints an aspect. Zero or several print a count instead.
            RhinoApp.WriteLine(toRemove.Count == 1
                ? $"Removed the {toRemove[0].GetAspect():0.00} : 1 reticle."
                : $"Removed {toRemove.Count} reticles.");
            // Refit runs once, after all removals, rather than after each one.
            watched.Refit();
            RefreshPanel(doc);
            return Result.Success;
        }
    }
}
