using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace CameraTools
{
    /// <summary>
    /// How big the visible scene in the active document is.
    /// </summary>
    /// <remarks>
    /// Cached, because the bounding box is asked for on every Idle pass while the panel
    /// is open and that is not a cheap call on a dense model. Invalidated where the scene
    /// can change, which is by the handlers that already watch for exactly that.
    /// </remarks>
    internal static class SceneSize
    {
        static double s_size = -1.0;
        /// <summary>
        /// Keyed on the document serial, so switching documents recomputes even without an
        /// Invalidate.
        /// </summary>
        static uint s_docSerial;

        public static void Invalidate() { s_size = -1.0; }

        /// <summary>The diagonal of the visible scene's bounding box, or 0 for an empty one.</summary>
        public static double Get(RhinoDoc doc)
        {
            if (doc is null) return 0.0;

            // A size of -1 means not computed yet; an empty scene is cached as 0 and stays valid.
            if (s_size >= 0.0 && s_docSerial == doc.RuntimeSerialNumber)
                return s_size;

            double size = 0.0;
            try
            {
                BoundingBox box = doc.Objects.BoundingBoxVisible;
                if (box.IsValid)
                    size = box.Diagonal.Length;
            }
            catch { }

            s_size = size;
            s_docSerial = doc.RuntimeSerialNumber;
            return size;
        }
    }
}
