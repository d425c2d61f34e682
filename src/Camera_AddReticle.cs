/*
 * Adds a new reticle to the watched viewport, taking its aspect, line weight and colour from a
 * modal dialog when run interactively or from command-line prompts otherwise. The colours of the
 * reticles already in the viewport are collected first. They are handed to the dialog, and to
 * NewReticleDialog.PickColor for the command-line default. The aspect and weight are written back
 * to ReticleDialog's static fields only once input succeeds, so the next run offers them as
 * defaults. The reticle is then added with a translucent grey matte, the mask is switched on, the
 * viewport is refitted and the panel is refreshed.
 */
using Eto.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Collections.Generic;
using System.Globalization;

namespace CameraTools
{
    public class Camera_AddReticle : CameraToolsCommand
    {
        public Camera_AddReticle()
        {
            // Each construction overwrites the static Instance, so it points at the most recently
            // constructed command object.
            Instance = this;
        }

        public static Camera_AddReticle Instance { get; private set; }

        public override string EnglishName => "Camera_AddReticle";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            WatchedViewport watched = GetWatched(doc);
            if (watched == null)
            {
                return Result.Failure;
            }

            // This walks the whole m_reticleList, so whatever sits at index 0 contributes its
            // colour as well.
            List<Color> existing = new List<Color>();
            foreach (Reticle r in watched.m_reticleList)
            {
                existing.Add(r.GetReticleEtoColor());
            }

            double aspect;
            int weight;
            Color color;

            // Both branches leave aspect, weight and colour set before the shared code below runs.
            // The dialog is seeded with the remembered aspect and weight.
            if (mode == RunMode.Interactive)
            {
                NewReticleDialog dlg = new NewReticleDialog(ReticleDialog.s_lastNewAspect, ReticleDialog.s_lastNewWeight, existing);
                // Dismissing the dialog returns Cancel before anything is stored, so the
                // remembered defaults and the viewport stay as they were.
                if (!dlg.ShowModal(Rhino.UI.RhinoEtoApp.MainWindow))
                {
                    return Result.Cancel;
                }
                aspect = dlg.Aspect;
                weight = dlg.Weight;
                color = dlg.ReticleColor;
            }
            else
            {
                // Any result other than Success is passed straight back. AskOnCommandLine returns
                // only Success or Cancel.
                Result askResult = AskOnCommandLine(existing, out aspect, out weight, out color);
                if (askResult != Result.Success)
                {
                    return askResult;
                }
            }

            // These are stored only after input succeeded, so cancelled runs never change the
            // defaults.
            ReticleDialog.s_lastNewAspect = aspect;
            ReticleDialog.s_lastNewWeight = weight;

            // new reticles default to a translucent grey matte
            watched.AddReticle((float)aspect, color, weight, true, Color.FromArgb(128, 128, 128, 128));
            // The mask is forced on and Refit runs after the add, so the refit sees the new
            // reticle in the list.
            watched.SetMaskStatus(true);
            watched.Refit();
            RhinoApp.WriteLine("Added a {0:0.00} : 1 reticle.", aspect);
            RefreshPanel(doc);
            return Result.Success;
        }

        /// <summary>
        /// The default colour is converted from Eto to System.Drawing through its ARGB value, and
        /// back again at the end. The weight option is limited to 0 to 50 and starts from the
        /// remembered weight.
        /// </summary>
        private static Result AskOnCommandLine(List<Color> existing, out double aspect, out int weight, out Color color)
        {
            Color defaultColor = NewReticleDialog.PickColor(existing, null);
            OptionColor optColor = new OptionColor(System.Drawing.Color.FromArgb(defaultColor.ToArgb()));
            OptionInteger optWeight = new OptionInteger(ReticleDialog.s_lastNewWeight, 0, 50);

            GetString gs = new GetString();
            gs.SetCommandPrompt("Aspect of the new reticle (e.g. 2.39 or 16:9)");
            gs.SetDefaultString(ReticleDialog.s_lastNewAspect.ToString("0.00", CultureInfo.CurrentCulture));
            gs.AcceptNothing(true);

            aspect = 0;
            weight = 0;
            color = defaultColor;

            // Options are cleared and re-added on every pass. A click on Color or Weight just
            // prompts again with the updated option values.
            while (true)
            {
                gs.ClearCommandOptions();
                gs.AddOptionColor("Color", ref optColor);
                gs.AddOptionInteger("Weight", ref optWeight);
                GetResult gr = gs.Get();

                if (gr == GetResult.Option)
                {
                    continue;
                }
                if (gr == GetResult.Nothing)
                {
                    aspect = ReticleDialog.s_lastNewAspect;   // plain Enter accepts the default aspect
                    break;
                }
                // Any other result, such as an escape, cancels. The out values keep the zeros and
                // the default colour set above.
                if (gr != GetResult.String)
                {
                    return Result.Cancel;
                }
                // Text that TryParseAspect rejects prints a hint and loops, so the prompt repeats
                // until a valid aspect, Enter or a cancel.
                if (ReticleDialog.TryParseAspect(gs.StringResult(), out aspect))
                {
                    // Typed aspects are rounded to two decimals, so "2.3912" becomes 2.39. The
                    // Enter path uses the remembered value as it is.
                    aspect = System.Math.Round(aspect, 2);
                    break;
                }
                RhinoApp.WriteLine("Enter an aspect such as 2.39, or a ratio such as 16:9.");
            }

            // Weight and colour are read after the loop, so option changes made before the final
            // answer are kept.
            weight = optWeight.CurrentValue;
            color = Color.FromArgb(optColor.CurrentValue.ToArgb());
            return Result.Success;
        }
    }
}
