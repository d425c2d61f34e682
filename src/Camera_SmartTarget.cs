using Rhino;
using Rhino.Commands;

namespace CameraTools
{
    /// <summary>
    /// Sets the active viewport's target by picking where to aim at.
    /// </summary>
    public class Camera_SmartTarget : CameraToolsCommand
    {
        public Camera_SmartTarget()
        {
            // The command's constructor records the last instance made as Instance.
            Instance = this;
        }

        public static Camera_SmartTarget Instance { get; private set; }

        public override string EnglishName => "Camera_SmartTarget";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The camera locks are suspended only while the target is picked and set, and come
            // back when the block ends, even on cancel or failure.
            using (CameraLocks.Suspend(doc))
            {
                return SmartTarget.PickTarget(doc);
            }
        }
    }
}
