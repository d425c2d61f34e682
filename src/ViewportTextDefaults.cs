using System;
using Rhino;

namespace CameraTools
{
    /// <summary>
    /// The viewport text defaults of each open Rhino document, kept in memory by the document's
    /// runtime serial number; `null` where a document hasn't one, which means the factory set.
    /// </summary>
    public static class ViewportTextDefaults
    {
        /// <summary>
        /// The dictionary is keyed by RuntimeSerialNumber, which only lasts for the session, so
        /// these defaults are held in memory only and aren't written to the file by this class.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<uint, ViewportTextSettings> s_defaults
            = new System.Collections.Generic.Dictionary<uint, ViewportTextSettings>();

        /// <summary>Whether any document has a default.</summary>
        public static bool Any => s_defaults.Count > 0;

        /// <summary>
        /// The document's default, or `null` where it hasn't one or there's no document.
        /// </summary>
        public static ViewportTextSettings Get(RhinoDoc doc)
        {
            return doc != null && s_defaults.TryGetValue(doc.RuntimeSerialNumber, out var settings)
                ? settings : null;
        }

        /// <summary>
        /// Sets the document's default to a normalized copy of the settings, or removes it for
        /// `null`. Does nothing where there's no document.
        /// </summary>
        public static void Set(RhinoDoc doc, ViewportTextSettings settings)
        {
            if (doc == null)
                return;
            if (settings == null)
            {
                s_defaults.Remove(doc.RuntimeSerialNumber);
                return;
            }
            // A copy is stored, so later changes to the caller's settings don't reach the stored
            // default.
            var copy = settings.Clone();
            copy.Normalize();
            s_defaults[doc.RuntimeSerialNumber] = copy;
        }

        /// <summary>
        /// A normalized copy of the document's default, or the factory set where it hasn't one
        /// or there's no document.
        /// </summary>
        public static ViewportTextSettings CreateFor(RhinoDoc doc)
        {
            // The stored default is cloned before normalizing, so the caller gets its own copy to
            // change.
            var settings = Get(doc)?.Clone() ?? ViewportTextSettings.CreateDefault();
            settings.Normalize();
            return settings;
        }

        /// <summary>Removes the document's default.</summary>
        public static void Forget(RhinoDoc doc)
        {
            // Removing a document that has no default does nothing.
            if (doc != null)
                s_defaults.Remove(doc.RuntimeSerialNumber);
        }
    }
}
