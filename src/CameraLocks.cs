using System;
using Rhino;
using Rhino.Display;

namespace CameraTools
{
    /// <summary>
    /// Switches the lock off for the few moves that come from the panel rather than
    /// from the view itself.
    /// </summary>
    /// <remarks>
    /// Counted rather than flagged, so work that nests or that another handler starts
    /// while it is still running restores the lock once, when the last of it ends.
    /// </remarks>
    internal static class CameraLocks
    {
        /// <summary>
        /// Decremented with a floor of zero, so an extra decrement cannot leave it negative.
        /// </summary>
        static int s_suspended;

        public static bool Suspended => s_suspended > 0;

        public static IDisposable Suspend(RhinoDoc doc)
        {
            s_suspended++;
            return new Resume(doc);
        }

        sealed class Resume : IDisposable
        {
            readonly RhinoDoc m_doc;
            bool mb_done;

            public Resume(RhinoDoc doc) { m_doc = doc; }

            public void Dispose()
            {
                // A second Dispose does nothing, so the count is only taken down once per Suspend.
                if (mb_done) return;
                mb_done = true;
                s_suspended = Math.Max(0, s_suspended - 1);
                // An outer suspension still running restores the lock when it ends.
                if (Suspended) return;

                RhinoView view = m_doc?.Views.ActiveView;
                if (view is null) return;

                WatchedViewport watched = WatchedViewports.Find(view.ActiveViewportID);
                if (watched is not null && watched.AnyLock)
                {
                    // Take the locked state again from the view as it is now, then apply it.
                    watched.RecaptureLocks();
                    watched.EnforceLocks();
                }
            }
        }
    }
}
