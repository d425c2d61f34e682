using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using System.ComponentModel;
using Rhino.Commands;
using Rhino.Input;

namespace CameraTools
{
    /// <summary>
    /// Shared state for every watched perspective view; all members are static, so the list holds
    /// across commands and documents.
    /// </summary>
    public static class WatchedViewports
    {
        /// <summary>
        /// The order of entries fixes the indices that CheckViewport returns, so removals shift the
        /// index of every later entry.
        /// </summary>
        public static List<WatchedViewport> watchList = new List<WatchedViewport>();
        /// <summary>
        /// Scratch list, cleared and refilled on each CheckAndRemoveViewports call.
        /// </summary>
        public static List<Guid> m_currentViewportIds = new List<Guid>();

        public enum maskDrawStatus
        {
            [Description("Enable")]
            Enable,
            [Description("Disable")]
            Disable,
            [Description("Toggle")]
            Toggle,
            [Description("Check and if does not exist but is a valid viewport, add")]
            CheckAndAdd,
            [Description("NoAction")]
            NoAction
        }

        /// <summary>
        /// Sets up and checks viewports to trigger masks.
        /// Finds the watched viewport if it exists, then based on the
        /// mask action it toggles, sets, or unsets drawing the mask.
        /// </summary>
        /// <param name="desiredAction">Toggle, Enable, Disable, or CheckAndAdd mask drawing.</param>
        /// <returns>The index of the currently active viewport. -2 if not a valid viewport, -1 if disabling or not watched.</returns>
        public static int CheckViewport(maskDrawStatus desiredAction)
        {
            RhinoView active = RhinoDoc.ActiveDoc.Views.ActiveView;

            if (active == null)
            {
                RhinoApp.WriteLine("No active viewport found. Weird.");
                return -2;
            }

            RhinoViewport check = active.ActiveViewport;

            // Only perspective views are ever watched; parallel views return -2 and leave the list
            // unchanged.
            if (!check.IsPerspectiveProjection) return -2;

            Guid activeViewID = active.ActiveViewportID;
            int index = -1;

            // NoAction only looks up the index and never adds, removes or changes mask state.
            if (desiredAction == maskDrawStatus.NoAction)
            {
                if (watchList.Count == 0)
                {
                    return -1;
                }

                // Finds if active viewport is tracked.
                // Returns the index if found, or -1 if not watched.
                int i = 0;
                bool status = false;
                while (status == false && (i < watchList.Count))
                {
                    if (watchList[i].GetViewportID() == activeViewID)
                    {
                        status = true;
                        break;
                    }
                    i++;
                }

                return status ? i : -1;
            }

            if (watchList.Count < 1)
            {
                // When there is no existing watchList
                // Disable is a no-op
                if (desiredAction == maskDrawStatus.Disable) return -1;
                // Always Add first valid viewport to a new watch list.
                WatchedViewport newViewport = new(active);
                // Taken before Add, so it equals the new entry's position, here always 0.
                index = watchList.Count;
                watchList.Add(newViewport);
                CameraEventHandler.Instance.SetEventWatcher(true);

                // Always draw on first viewport when there's no watch list.
                // This is a best guess for what the initial state should be.
                if (desiredAction == maskDrawStatus.Enable || desiredAction == maskDrawStatus.Toggle)
                {
                    // CheckAndAdd still adds the view, but with the mask left off.
                    newViewport.SetMaskStatus(true);
                }
                // Otherwise, leave the drawing mask off by default.
            }

            // If ViewportID is in the watchList already
            else if (watchList.Any(n => n.GetViewportID() == activeViewID))
            {
                // Finds in the watchList index
                int i = 0;
                bool status = false;
                while (status == false && (i <= watchList.Count))
                {
                    if (watchList[i].GetViewportID() == activeViewID)
                    {
                        status = true;
                        break;
                    }
                    i++;
                }
                // Mask display boolean logic.
                bool originalState = watchList[i].GetMaskStatus();
                // ***** Toggle ***** Toggle ***** Toggle ***** Toggle ***** Toggle
                if (desiredAction == maskDrawStatus.Toggle)
                {
                    // Toggle boolean and for use later in the method.
                    originalState = !originalState;
                    watchList[i].ToogleMask();

                    if (originalState) CameraEventHandler.Instance.SetEventWatcher(true);
                }
                // ***** CheckAndAdd ***** CheckAndAdd ***** CheckAndAdd
                else if (desiredAction == maskDrawStatus.CheckAndAdd)
                {
                    // Do nothing.
                }
                // ***** Enable ***** Enable ***** Enable ***** Enable ***** Enable
                else if (desiredAction == maskDrawStatus.Enable)
                {
                    watchList[i].SetMaskStatus(true);

                    if (!originalState) CameraEventHandler.Instance.SetEventWatcher(true);
                }
                // ***** Disable ***** Disable ***** Disable ***** Disable ***** Disable
                else
                {
                    watchList[i].SetMaskStatus(false);

                    // If desired disabling leaves no masks enabled, turn off the changed camera watcher.
                    if (!CheckAllWatchStatus()) CameraEventHandler.Instance.SetViewModifiedWatcher(false);
                }

                index = i;
            }

            // Viewport not in watchlist and has a watchlist.
            else
            {
                // Disable does nothing
                if (desiredAction == maskDrawStatus.Disable) return -1;

                WatchedViewport newViewport = new(active);
                // Taken before Add, so a list of 3 entries gives the new view index 3.
                index = watchList.Count;

                watchList.Add(newViewport);

                if (desiredAction == maskDrawStatus.Toggle || desiredAction == maskDrawStatus.Enable)
                {
                    newViewport.SetMaskStatus(true);
                    CameraEventHandler.Instance.SetViewModifiedWatcher(true);
                }
                else
                {
                    // CheckAndAdd reaches this branch and adds the view with its mask off.
                    newViewport.SetMaskStatus(false);

                    // If desired disabling leaves no masks enabled, turn off the changed camera watcher.
                    if (!CheckAllWatchStatus()) CameraEventHandler.Instance.SetViewModifiedWatcher(false);
                }
            }

            // Check watch list for clean up.
            if (watchList.Count < 1)
            {
                // Cleanup runs after every branch that did not return early, so the watcher runs
                // only while some mask draws.
                CameraEventHandler.Instance.SetViewModifiedWatcher(false);
            }
            else if (!CheckAllWatchStatus())
            {
                CameraEventHandler.Instance.SetViewModifiedWatcher(false);
            }

            return index;
        }

        // Removes ViewportID
        public static void RemoveViewport(Guid guid)
        {
            // The count is read once, but the loop returns right after the first removal, so the
            // shrunken list is never indexed past its end.
            int length = watchList.Count;

            if (length == 0) return;
            else
            {
                int i = 0;
                foreach (WatchedViewport x in watchList)
                {
                    RhinoApp.WriteLine("Busines time - The ID of WatchedViewport {0} is: {1}", i, x.GetViewportID().ToString());
                    i++;
                }
            }

            for (int i = 0; i < length; i++)
            {
                if (watchList[i].GetViewportID() == guid)
                {
                    watchList.RemoveAt(i);
                    // The conduit must be resynced after a removal so it stops drawing for the
                    // dropped view.
                    WatchedViewport.SyncMaskConduit();
                    return;
                }
            }
        }

        // LINQ Check
        public static int CheckAndRemoveViewports()
        {
            Rhino.DocObjects.Tables.ViewTable viewTable = RhinoDoc.ActiveDoc.Views;
            m_currentViewportIds.Clear();
            foreach (var view in viewTable)
            {
                if (view.ActiveViewport.IsPerspectiveProjection)
                {
                    m_currentViewportIds.Add(view.ActiveViewportID);
                }
            }
            // Builds a new list, so views that were closed or switched to parallel projection are
            // both dropped.
            watchList = watchList.Where(viewport => m_currentViewportIds.Contains(viewport.GetViewportID())).ToList();
            WatchedViewport.SyncMaskConduit();

            // The remaining count, 0 when nothing is left to watch.
            return watchList.Count;
        }

        public static bool CheckAllWatchStatus()
        {
            bool result = false;

            // An empty list counts as no masks drawing.
            if (watchList.Count == 0) return result;

            foreach (WatchedViewport x in watchList)
            {
                // OR over all entries, so one drawing mask is enough to return true.
                result |= x.GetMaskStatus();
            }

            return result;
        }

        public static void UpdateLenses()
        {
            for (int i = 0; watchList.Count > i; i++)
            {
                watchList[i].UpdateLensMultiplier();
            }
        }

        public static void UpdateCameraHeights(bool documentChanged)
        {
            foreach (var watchedViewport in watchList)
            {
                watchedViewport.UpdateCameraHeight(documentChanged);
            }
        }

        // ── Dock integration ──────────────────────────────────────────

        /// <summary>
        /// Adds or replaces a watched viewport with the given settings
        /// (used by the dock when "New camera" is chosen for a viewport
        /// that has no existing watcher).
        /// </summary>
        public static WatchedViewport? WatchWithSettings(
            Rhino.Display.RhinoView view, ViewportSettings settings)
        {
            // Returns null for parallel views, like CheckViewport, so the list only ever holds
            // perspective views.
            if (view == null || settings == null || !view.ActiveViewport.IsPerspectiveProjection)
                return null;

            // Remove any existing watcher for this viewport first
            watchList.RemoveAll(w => w.GetViewportID() == view.ActiveViewportID);

            var wv = new WatchedViewport(view);
            watchList.Add(wv);
           // Settings go in before the mask status, so the mask state always comes from
           // settings.Drawing.
           wv.ApplySettings(settings);
            // Turned on even when settings.Drawing is false.
            CameraEventHandler.Instance.SetEventWatcher(true);
            wv.SetMaskStatus(settings.Drawing);
            return wv;
        }

        /// <summary>True when any watched viewport has a dock lock enabled.</summary>
        public static bool AnyLocks()
        {
            // Stops at the first lock found.
            foreach (WatchedViewport wv in watchList)
                if (wv.AnyLock) return true;
            return false;
        }

        /// <summary>Find the watcher bound to the given viewport id, or null.</summary>
        public static WatchedViewport? Find(Guid viewportId)
        {
            foreach (WatchedViewport wv in watchList)
                if (wv.GetViewportID() == viewportId) return wv;
            return null;
        }

        // ─────────────────────────────────────────────────────────────

        public static bool CheckSoloSizes()
        {
            bool result = false;
            foreach (WatchedViewport x in watchList)
            {
                // OR without short-circuit, so CheckSoloSize runs on every entry even after one
                // returns true.
                result |= x.CheckSoloSize();
            }
            return result;
        }

        public static void UpdateAllReticleRects()
        {
            // Refreshes reticles for every watched view, drawing or not.
            for (int i = 0; watchList.Count > i; i++)
            {
                watchList[i].UpdateReticles();
            }
        }

        public static void LevelCamera()
        {
            // Acts on the active view whether or not it is watched or perspective.
            Rhino.Display.RhinoViewport port = RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport;
            Rhino.Geometry.Point3d camLocation = port.CameraLocation;
            Rhino.Geometry.Point3d camTarget = port.CameraTarget;

            // Moving the target to the camera's height makes the view direction horizontal. For
            // example, a camera at Z 10 looking at a target at Z 2 gets its target moved to Z 10,
            // keeping X and Y.
            camTarget.Z = camLocation.Z;

            port.SetCameraTarget(camTarget, false);

            Rhino.Geometry.Vector3d normZ = new Rhino.Geometry.Vector3d(0, 0, 1);

            // The up vector is set only after the direction is level, so world Z is at right
            // angles to it.
            port.CameraUp = normZ;
        }
    }
}
