using Rhino;
using Rhino.Commands;

namespace CameraTools
{
    /// <summary>
    /// Moves the active perspective viewport's target along its line of sight to a picked
    /// plane, so the view doesn't turn.
    /// </summary>
    public class Camera_SmartTargetPlane : CameraToolsCommand
    {
        public Camera_SmartTargetPlane()
        {
            // The command's constructor records the last instance made as Instance.
            Instance = this;
        }

        public static Camera_SmartTargetPlane Instance { get; private set; }

        public override string EnglishName => "Camera_SmartTargetPlane";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The camera locks are suspended for the pick and the move only, so the command can
            // move a locked camera's target.
            using (CameraLocks.Suspend(doc))
            {
                return SmartTarget.PickTargetPlane(doc);
            }
        }
    }
}
