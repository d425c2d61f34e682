using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace CameraTools
{
    // Locks the camera relative to its target: HEIGHT and LEVEL toggles plus the closest distance to the target. A repeatable command;
    // each option change is applied at once, Enter accepts, and the locks hold until this is run again to change them.
    public class Camera_Lock : CameraToolsCommand
    {
        public Camera_Lock()
        {
            Instance = this;
        }

        public static Camera_Lock Instance { get; private set; }

        public override string EnglishName => "Camera_Lock";

        private static void Apply(WatchedViewport watched, bool height, bool level, double minDistancePercent)
        {
            // The minimum distance is saved to LockSettings even if neither lock changes, so it
            // becomes the default next run.
            LockSettings.MinTargetPercent = minDistancePercent; // remembered for next time
            if (watched.GetLockHeight() != height)
            {
                watched.SetLockHeight(height);
            }
            if (watched.GetLockLevel() != level)
            {
                watched.SetLockLevel(level);
            }
            // This enforcement runs on every application, including when nothing was toggled.
            watched.EnforceLocks(); // pull the camera onto any newly-set lock now, not just on the next manual move
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            WatchedViewport watched = GetWatched(doc);
            if (watched == null)
            {
                return Result.Failure;
            }

            OptionToggle height = new OptionToggle(watched.GetLockHeight(), "Off", "On");
            OptionToggle level = new OptionToggle(watched.GetLockLevel(), "Off", "On");
            // The minimum distance is restricted to 0..100 percent of the scene size.
            OptionDouble minDistance = new OptionDouble(LockSettings.MinTargetPercent, 0, 100);

            GetOption go = new GetOption();
            go.SetCommandPrompt("Camera locks (MinDistance: closest the target gets, % of scene size). Press Enter when done");
            go.AcceptNothing(true);

            while (true)
            {
                go.ClearCommandOptions();
                go.AddOptionToggle("Height", ref height);
                go.AddOptionToggle("Level", ref level);
                go.AddOptionDouble("MinDistance", ref minDistance);

                GetResult gr = go.Get();

                // Each option change is applied immediately, so the viewport shows its effect
                // while the prompt stays open.
                if (gr == GetResult.Option)
                {
                    Apply(watched, height.CurrentValue, level.CurrentValue, minDistance.CurrentValue);
                    RefreshPanel(doc);
                    continue;
                }

                if (gr == GetResult.Nothing)
                {
                    Apply(watched, height.CurrentValue, level.CurrentValue, minDistance.CurrentValue);
                    RefreshPanel(doc);
                    return Result.Success;
                }

                // Any other result, such as Escape, cancels. Changes already applied by earlier
                // option picks stay in effect.
                return Result.Cancel;
            }
        }
    }
}
