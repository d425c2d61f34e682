using System.Xml.Serialization;

namespace CameraTools
{
    // Enumerations for viewport overlay settings
    public enum ThirdsMarkers
    {
        /// <summary>
        /// Off hides the thirds markers; Dots and Lines pick how they are drawn.
        /// </summary>
        Off,
        Dots,
        Lines
    }
    
    public enum ViewportTextKind
    {
        // A piece read without a Kind; Normalize drops it.
        None,
        /// <summary>
        /// Selects which value a viewport text overlay shows.
        /// </summary>
        Aspect,
        Lens,
        LensMultiplier,
        LensType,
        CameraManufacturer,
        CameraModel,
        Height,
        Custom,
        CameraLock
    }

    public enum ViewportTextPosition
    {
        /// <summary>
        /// TopLeftBelowTitle is separate from TopLeft so text can sit under the viewport title.
        /// </summary>
        TopLeft,
        TopCenter,
        TopRight,
        BottomLeft,
        BottomCenter,
        BottomRight,
        TopLeftBelowTitle
    }

    /// <summary>
    /// Used by the dock: Cancel keeps the current state and Purge discards it.
    /// </summary>
    internal enum RestoreChoice { Cancel, Purge }
}
