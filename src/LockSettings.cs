using Rhino;

namespace CameraTools
{
    /// <summary>
    /// The lock settings that stay put between Rhino sessions.
    /// </summary>
    /// <remarks>
    /// Read and written through the plug-in's own settings store.
    /// </remarks>
    internal static class LockSettings
    {
        const string MinTargetPercentKey = "LockMinTargetPercent";

        public const double DefaultMinTargetPercent = 10.0;

        /// <summary>
        /// The smallest target size the lock allows, as a percentage (0–100).
        /// </summary>
        public static double MinTargetPercent
        {
            get
            {
                // If the plug-in or its settings store is unavailable, the getter returns 10.
                try { return CameraToolsPlugIn.Instance?.Settings.GetDouble(MinTargetPercentKey, DefaultMinTargetPercent) ?? DefaultMinTargetPercent; }
                catch { return DefaultMinTargetPercent; }
            }
            set
            {
                // Clamped to 0–100 when stored: 150 is saved as 100 and -5 as 0.
                try { CameraToolsPlugIn.Instance?.Settings.SetDouble(MinTargetPercentKey, System.Math.Max(0.0, System.Math.Min(100.0, value))); }
                catch { }
            }
        }
    }
}
