/*
 * Subscribes to Rhino view and document events, applies camera locks as soon as a view moves, and
 * defers all other updating to a single pass on Rhino's Idle event. Each handler records what
 * happened (an event type, a destroyed viewport id, or a document-changed flag) and attaches the
 * Idle handler. OnIdle detaches itself, reads and clears that state, updates the watched
 * viewports, refreshes the reticle panel and redraws. Every delegate sits in a static field that
 * is null while detached, so hooking and unhooking can be repeated without double subscriptions.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.UI;

namespace CameraTools
{
    /// <summary>
    /// Watches the active Rhino view, enforces camera locks and keeps the camera
    /// reticle dialog up to date.
    /// The handlers are kept in static fields so that each is attached at most once
    /// and can be detached again.
    /// </summary>
    internal class CameraEventHandler
    {
        #region members
        /// <summary>
        /// Created lazily by Instance; the private constructor leaves it as the only instance.
        /// </summary>
        static CameraEventHandler g_instance;

        static EventHandler m_idle;
        static EventHandler<ViewEventArgs> m_viewModified;
        static EventHandler<ViewEventArgs> m_viewActivated;
        static EventHandler<ViewEventArgs> m_viewDestroyed;
        static EventHandler<RhinoObjectEventArgs> m_objectAdded;
        static EventHandler<RhinoObjectEventArgs> m_objectDeleted;
        static EventHandler<RhinoReplaceObjectEventArgs> m_objectReplaced;

        /// <summary>
        /// Set by object add, delete and replace events, and consumed and cleared by the next Idle
        /// pass.
        /// </summary>
        static bool mb_documentChanged;
        /// <summary>
        /// Recorded when a view is destroyed and cleared only by an Idle pass whose recorded event
        /// type is ViewDestroyed.
        /// </summary>
        private Guid m_destroyedViewportId;

        enum EventType
        {
            None = 0,
            ViewModified,
            ViewportChanged,
            ViewDestroyed,
        }
        /// <summary>
        /// Set only when the Idle handler is first attached, so the first event since the last pass
        /// decides the type. For example, ViewModified followed by ViewDestroyed before Idle leaves
        /// it at ViewModified.
        /// </summary>
        static EventType m_event_type = EventType.None;
        #endregion

        private CameraEventHandler()
        {
            mb_HandlerActive = false;
        }

        public static CameraEventHandler Instance => g_instance ?? (g_instance = new CameraEventHandler());

        public bool mb_HandlerActive { get; private set; }

        public bool IsAspectEnabled => mb_HandlerActive;

        /// <summary>
        /// Turning the watcher on hooks every event and queues an Idle pass, so watched viewports
        /// are brought up to date straight away. Turning it off detaches everything unless a lock
        /// is active.
        /// </summary>
        public void SetEventWatcher(bool status)
        {
            // While any viewport is locked the watcher has to stay on.
            if (status == false && WatchedViewports.AnyLocks())
                return;

            mb_HandlerActive = status;
            if (status)
            {
                HookRhinoEvents();
                HookRhinoIdle(m_event_type);
            }
            else
            {
                UnhookRhinoEvents();
                UnhookRhinoIdle();
            }
            mb_HandlerActive = status;
        }

        /// <summary>
        /// Affects only the Modified subscription. The other handlers attached by HookRhinoEvents
        /// are left as they are.
        /// </summary>
        public void SetViewModifiedWatcher(bool status)
        {
            if (status)
            {
                // Attached only once, so the handler never fires twice.
                if (m_viewModified is null)
                    Rhino.Display.RhinoView.Modified += m_viewModified = OnViewModified;
            }
            else
            {
                // A locked viewport still needs the handler.
                if (WatchedViewports.AnyLocks()) return;

                if (m_viewModified is not null)
                {
                    Rhino.Display.RhinoView.Modified -= m_viewModified;
                    m_viewModified = null;
                }
            }
        }

        /// <summary>
        /// Each null check keeps a repeated call from adding a second subscription. Add and delete
        /// share OnObjectChanged but are stored separately so each can be removed.
        /// </summary>
        private void HookRhinoEvents()
        {
            if (m_viewModified is null)
                Rhino.Display.RhinoView.Modified += m_viewModified = OnViewModified;
            if (m_viewActivated is null)
                Rhino.Display.RhinoView.SetActive += m_viewActivated = OnViewChanged;
            if (m_viewDestroyed is null)
                Rhino.Display.RhinoView.Destroy += m_viewDestroyed = OnViewDestroyed;
            if (m_objectAdded is null)
                Rhino.RhinoDoc.AddRhinoObject += m_objectAdded = OnObjectChanged;
            if (m_objectDeleted is null)
                Rhino.RhinoDoc.DeleteRhinoObject += m_objectDeleted = OnObjectChanged;
            if (m_objectReplaced is null)
                Rhino.RhinoDoc.ReplaceRhinoObject += m_objectReplaced = OnObjectReplaced;
        }

        private void UnhookRhinoEvents()
        {
            if (m_viewModified is not null)
            {
                Rhino.Display.RhinoView.Modified -= m_viewModified;
                m_viewModified = null;
            }
            if (m_viewActivated is not null)
            {
                Rhino.Display.RhinoView.SetActive -= m_viewActivated;
                m_viewActivated = null;
            }
            if (m_viewDestroyed is not null)
            {
                Rhino.Display.RhinoView.Destroy -= m_viewDestroyed;
                m_viewDestroyed = null;
            }
            if (m_objectAdded is not null)
            {
                Rhino.RhinoDoc.AddRhinoObject -= m_objectAdded;
                m_objectAdded = null;
            }
            if (m_objectDeleted is not null)
            {
                Rhino.RhinoDoc.DeleteRhinoObject -= m_objectDeleted;
                m_objectDeleted = null;
            }
            if (m_objectReplaced is not null)
            {
                Rhino.RhinoDoc.ReplaceRhinoObject -= m_objectReplaced;
                m_objectReplaced = null;
            }
        }

        /// <summary>
        /// Does nothing while a pass is already queued, which merges a burst of events into one
        /// pass.
        /// </summary>
        private void HookRhinoIdle(EventType eventType)
        {
            if (m_idle is null)
            {
                m_event_type = eventType;
                Rhino.RhinoApp.Idle += m_idle = OnIdle;
            }
        }

        private void UnhookRhinoIdle()
        {
            // Reset even when no handler is attached, so the next HookRhinoIdle starts from None.
            m_event_type = EventType.None;
            if (m_idle is not null)
            {
                Rhino.RhinoApp.Idle -= m_idle;
                m_idle = null;
            }
        }

        void OnIdle(object sender, EventArgs e)
        {
            // Read before unhooking, because UnhookRhinoIdle resets the event type to None.
            EventType eventType = m_event_type;
            // Detaching first means any event raised during this pass queues a fresh pass instead
            // of being lost.
            UnhookRhinoIdle();

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // With no active document the queued state has already been consumed and nothing is
            // updated.
            if (doc is null)
                return;

            if (eventType == EventType.ViewDestroyed && m_destroyedViewportId != Guid.Empty)
            {
                WatchedViewports.RemoveViewport(m_destroyedViewportId);
                m_destroyedViewportId = Guid.Empty;
            }

            // Stale viewports are removed before sizes, lenses, reticles and heights are
            // recomputed, so those updates only see live viewports.
            WatchedViewports.CheckAndRemoveViewports();
            WatchedViewports.CheckSoloSizes();
            WatchedViewports.UpdateLenses();
            WatchedViewports.UpdateAllReticleRects();

            // Whether the document changed since the last pass.
            bool documentChanged = mb_documentChanged;
            // The flag is cleared before the heights are updated, so an object event raised during
            // the update sets it again for the next pass.
            mb_documentChanged = false;
            WatchedViewports.UpdateCameraHeights(documentChanged);

            var reticleDialog = Panels.GetPanel<ReticleDialog>(doc);
            reticleDialog?.RefreshPanel();

            doc.Views.Redraw();
        }

        public void OnViewModified(object sender, ViewEventArgs e)
        {
            // Locks are enforced straight away, also while the view is still being dragged;
            // the guard keeps the move the lock makes from re-entering here.
            if (!s_enforcingLocks && !CameraLocks.Suspended && e?.View is not null)
            {
                // Only the view's active viewport is checked against the locks.
                WatchedViewport watched = WatchedViewports.Find(e.View.ActiveViewportID);
                if (watched is not null && watched.AnyLock)
                {
                    s_enforcingLocks = true;
                    // A failed lock is written to the command line instead of escaping the Rhino
                    // event. The finally block releases the guard even when EnforceLocks throws.
                    try { watched.EnforceLocks(); }
                    catch (Exception ex) { RhinoApp.WriteLine("Camera Tools: camera lock failed ({0})", ex.Message); }
                    finally { s_enforcingLocks = false; }
                }
            }

            // Queued whether or not a lock was enforced.
            HookRhinoIdle(EventType.ViewModified);
        }
        static bool s_enforcingLocks;

        public void OnViewChanged(object sender, EventArgs e)
        {
            HookRhinoIdle(EventType.ViewportChanged);
        }

        /// <summary>
        /// Also drops the cached scene size, so the next SceneSize.Get measures the changed model
        /// again.
        /// </summary>
        private void OnObjectChanged(object sender, RhinoObjectEventArgs e)
        {
            mb_documentChanged = true;
            SceneSize.Invalidate();
            HookRhinoIdle(EventType.ViewModified);
        }

        private void OnObjectReplaced(object sender, RhinoReplaceObjectEventArgs e)
        {
            mb_documentChanged = true;
            SceneSize.Invalidate();
            HookRhinoIdle(EventType.ViewModified);
        }

        public void OnViewDestroyed(object sender, ViewEventArgs e)
        {
            // The id is kept here because the view arrives with this event. It is removed from the
            // watched list only in the following Idle pass.
            if (e?.View?.ActiveViewport is not null)
                m_destroyedViewportId = e.View.ActiveViewportID;
            HookRhinoIdle(EventType.ViewDestroyed);
        }
    }
}
