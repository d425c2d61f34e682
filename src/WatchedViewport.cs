/*
 * Tracks one Rhino perspective viewport against a real film camera gate and a set of aspect-ratio
 * reticles. It keeps Rhino's 35mm lens length in step with a real lens length through a multiplier
 * taken from the gate's on-screen width. Changes to camera, lens, squeeze or gate visibility go
 * through OnGateChanged or Refit: ComputeGateLayout and UpdateLensMultiplier run first, then
 * UpdateReticles recomputes each reticle's rectangles, then the view redraws. It also caches a
 * measured camera height, runs a solo mode that hides all but one reticle and resizes the view to
 * that reticle's aspect, enforces height and level locks on the camera, and saves to and restores
 * from a ViewportSettings object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace CameraTools
{
    /// <summary>
    /// Two instances are equal when they hold the same viewport Guid, so collections of watched
    /// viewports treat each Rhino viewport as one entry.
    /// </summary>
    public class WatchedViewport : IEquatable<WatchedViewport>
    {
        private RhinoViewport m_viewport;
        private RhinoView m_view;

        private Camera m_Camera = CameraLibrary.DefaultCamera;
        private Lens m_lens = new Lens();

        /// <summary>
        /// NaN means no Rhino lens length has been seen yet, so the next UpdateLensMultiplier reads
        /// the lens from Rhino instead of pushing one to it.
        /// </summary>
        private double m_lastRhinoLens = Double.NaN;
        /// <summary>
        /// Factor from the real lens length to Rhino's Camera35mmLensLength; it is recomputed
        /// whenever the gate layout or viewport size may have changed.
        /// </summary>
        private double m_lensMult;
        /// <summary>
        /// When set, the next UpdateLensMultiplier pushes m_lens to Rhino, even if Rhino's lens
        /// also changed; it is cleared after each perspective sync.
        /// </summary>
        private bool mb_lensChangedHere = false;
        private bool mb_commonHeadroom = false;
        private bool mb_showText = true;

        
        private GateReticle m_gateMask = new GateReticle();
        /// <summary>
        /// Position 0 holds the gate reticle once SortReticles has run; the other reticles follow
        /// in their own sort order.
        /// </summary>
        public  List<Reticle> m_reticleList = new List<Reticle>();

        /// <summary>
        /// Shared across instances: each constructor raises it and UnwatchViewport lowers it.
        /// </summary>
        private static int m_watchedViewportCount = 0;

        /// <summary>
        /// Set only by the public constructor; Equals and GetHashCode depend on it alone.
        /// </summary>
        private Guid m_viewportID;

        private bool mb_DrawReticles;


        /// <summary>
        /// One conduit serves every watched viewport; SyncMaskConduit turns it on or off from the
        /// state of all of them.
        /// </summary>
        private static readonly DrawViewportMasks s_DrawMasks = new DrawViewportMasks();
        static RhinoDoc doc = RhinoDoc.ActiveDoc;

        // Viewport text configuration.
        private ViewportTextSettings m_textSettings = ViewportTextSettings.CreateDefault();

        // Camera height — measured and cached while shown.
        private bool mb_showHeight = false;
        /// <summary>
        /// The height is cached together with the camera location and construction plane it was
        /// measured for, so UpdateCameraHeight can skip re-measuring when neither has moved.
        /// </summary>
        private double m_cameraHeight = 0.0;
        private bool mb_heightValid = false;
        private Point3d m_heightCameraLocation = Point3d.Unset;
        private Plane m_heightCPlane = Plane.Unset;

        // Solo viewing: show just one reticle full-screen while the viewport is resized
        // to its aspect.
        private Reticle m_soloReticle;
        /// <summary>
        /// Keyed by reticle instance; it holds each reticle's visibility from just before solo so
        /// it can be restored or saved while solo is active.
        /// </summary>
        private readonly Dictionary<Reticle, bool> m_soloSavedVisible = new Dictionary<Reticle, bool>();
        /// <summary>
        /// View size from before the first Solo call; switching between soloed reticles keeps it,
        /// so EndSolo can go back to the size before any solo.
        /// </summary>
        private Size m_soloSavedViewSize = Size.Empty;
        /// <summary>
        /// Viewport size recorded after solo's own resize; a later size that differs by more than
        /// 2px ends solo.
        /// </summary>
        private Size m_soloExpectedSize = Size.Empty;
        /// <summary>
        /// Number of CheckSoloSize calls that only record the size instead of comparing it.
        /// </summary>
        private int m_soloSettleIdles = 0;

        // Viewport locks — enforced while on (rotation-preserving); off = unconstrained.
        private bool mb_lockHeight = false;
        private bool mb_lockLevel = false;
        /// <summary>
        /// Signed elevation of the camera along the construction plane's Z axis, captured when the
        /// height lock is turned on.
        /// </summary>
        private double m_lockedHeight = 0.0;
        /// <summary>
        /// Camera-to-target distance captured when a lock changes; MinTargetDistance uses it when
        /// the scene size is not positive.
        /// </summary>
        private double m_lockReferenceDistance = 0.0;

        /// <summary>
        /// Wraps a viewport directly: the gate gets its aspect from the default camera and is added
        /// as the only reticle, and every view in the document is redrawn.
        /// </summary>
        private WatchedViewport(RhinoViewport watchedViewport)
        {
            m_watchedViewportCount++;
            m_view = watchedViewport.ParentView;
            m_viewport = watchedViewport;
            mb_DrawReticles = true;
            mb_commonHeadroom = false;
            m_gateMask.SetAspect(GetEffectiveGateAspect());
            m_reticleList.Add(m_gateMask);
            doc.Views.Redraw();
        }

        /// <summary>
        /// When a lens length is given, it is stored and flagged, so the first later
        /// UpdateLensMultiplier pushes it to Rhino. Otherwise the lens is derived now from Rhino's
        /// current 35mm lens through the multiplier.
        /// </summary>
        public WatchedViewport(RhinoView watchedView, int? lens = null, Camera camera = null)
        {
            m_watchedViewportCount++;
            m_view = watchedView;
            m_viewport = watchedView.ActiveViewport;

            m_viewportID = m_viewport.Id;
            mb_DrawReticles = true;
            mb_commonHeadroom = false;
            if (camera != null)
            {
                m_Camera = camera;
            }
            else
            {
                m_Camera = CameraLibrary.DefaultCamera;
            }
            // The gate aspect has to be set before the lens sync and UpdateReticles, because both
            // read the gate layout.
            m_gateMask.SetAspect(GetEffectiveGateAspect());
            m_reticleList.Add(m_gateMask);
            if (lens != null)
            {
                m_lens.SetLensLength((double)lens);
                mb_lensChangedHere = true;
            }
            else
            {
                UpdateLensMultiplier();
            }
            UpdateReticles();

            // Seed the text configuration from the document.
            m_textSettings = ViewportTextDefaults.CreateFor(watchedView.Document ?? RhinoDoc.ActiveDoc);
            // Height display starts from the document's Height text entry and stays off when that
            // entry is absent.
            mb_showHeight = m_textSettings.Get(ViewportTextKind.Height)?.Show ?? false;

            watchedView.Redraw();
        }

        /// <summary>
        /// Lowers the shared count and stops drawing here; the conduit then stays on only if
        /// another watched viewport still draws or holds a lock.
        /// </summary>
        public void UnwatchViewport(RhinoViewport viewport)
        {
            m_watchedViewportCount--;
            mb_DrawReticles = false;
            SyncMaskConduit();
        }

        public Guid GetViewportID()
        {
            return m_viewport.Id;
        }

        public static int GetAspectDrawCount()
        {
            return m_watchedViewportCount;
        }

        /// <summary>
        /// Reticle rectangles are recomputed only when drawing is switched on, because they may be
        /// out of date after the view changed while hidden.
        /// </summary>
        public void ToogleWatchedStatus()
        {
            mb_DrawReticles = !mb_DrawReticles;
            if(mb_DrawReticles)
            {
                UpdateReticles();
            }
            SyncMaskConduit();
            m_view.Redraw();
        }

        public bool AreMaskAndReticleDrawn()
        {
            return mb_DrawReticles;
        }

        /// <summary>
        /// Same flip as ToogleWatchedStatus, but returns the new state to the caller.
        /// </summary>
        public bool ToogleMask()
        {
            mb_DrawReticles = !mb_DrawReticles;
            if (mb_DrawReticles)
            {
                UpdateReticles();
            }
            SyncMaskConduit();
            m_view.Redraw();
            return mb_DrawReticles;
        }

        /// <summary>
        /// After setting this viewport's state, the combined watch status of all viewports decides
        /// whether the event handler keeps watching view modifications.
        /// </summary>
        public bool SetMaskStatus(bool watchStatus)
        {
            mb_DrawReticles = watchStatus;
            if (mb_DrawReticles)
            {
                UpdateReticles();
            }
            SyncMaskConduit();
            CameraEventHandler.Instance.SetViewModifiedWatcher(WatchedViewports.CheckAllWatchStatus());
            m_view.Redraw();
            return mb_DrawReticles;
        }

        public bool ToggleCommonHeadroom()
        {
            mb_commonHeadroom = !mb_commonHeadroom;
            UpdateReticles();
            m_view.Redraw();
            return mb_commonHeadroom;
        }

        public bool GetMaskStatus()
        {
            return mb_DrawReticles;
        }

        public float GetGateAspect()
        {
            return m_gateMask.GetAspect();
        }

        public double GetCameraGateWidth()
        {
            return GetEffectiveGateWidth();
        }

        /// <summary>
        /// With an anamorphic lens the captured width is the gate width times the squeeze; for
        /// example, a 24.89 mm gate with a 2x squeeze gives 49.78 mm.
        /// </summary>
        public double GetEffectiveGateWidth()
        {
            double gateWidth = m_Camera.GetGateWidth();
            if (m_lens.GetAnamorphic())
            {
                gateWidth *= m_lens.GetAnamorphicStretch();
            }
            return gateWidth;
        }

        /// <summary>
        /// When the gate height is not positive (NaN included), the camera's own aspect is used.
        /// Otherwise the squeeze widens the aspect: 49.78 / 18.66 ≈ 2.67 for the example above.
        /// </summary>
        public float GetEffectiveGateAspect()
        {
            double gateHeight = m_Camera.GetGateHeight();
            if (!(gateHeight > 0))
            {
                return m_Camera.getGateAspect();
            }
            return (float)(GetEffectiveGateWidth() / gateHeight);
        }

        public bool GetIsAnamorphic()
        {
            return m_lens.GetAnamorphic();
        }

        public float GetAnamorphicSqueeze()
        {
            return m_lens.GetAnamorphicStretch();
        }
        public void SetAnamorphic(bool anamorphic)
        {
            m_lens.SetAnamorphicStatus(anamorphic);
            OnGateChanged();
        }

        /// <summary>
        /// Returns false and changes nothing else when the lens rejects the squeeze value.
        /// </summary>
        public bool SetAnamorphicSqueeze(double squeeze)
        {
            if (!m_lens.SetAnamorphicStretch((float)squeeze))
            {
                return false;
            }
            OnGateChanged();
            return true;
        }

        public void SetCamera(Camera camera)
        {
            if (camera == null)
            {
                return;
            }
            m_Camera = camera;
            OnGateChanged();
        }

        /// <summary>
        /// The order matters: the gate aspect feeds ComputeGateLayout, and the flag makes
        /// UpdateLensMultiplier keep the real lens length and push a new equivalent to Rhino
        /// instead of reading Rhino's old value back.
        /// </summary>
        private void OnGateChanged()
        {
            m_gateMask.SetAspect(GetEffectiveGateAspect());
            mb_lensChangedHere = true;
            UpdateLensMultiplier();
            UpdateReticles();
            m_view.Redraw();
        }

        public bool GetIsCommonHeadroom()
        {
            return mb_commonHeadroom;
        }

        public string GetCameraName()
        {
            return m_Camera.GetCameraManufactAndName();
        }

        public double GetLensMultiplier()
        {
            return m_lensMult;
        }

        public double GetLensLength()
        {
            return m_lens.getLensLength();
        }

        public Eto.Drawing.Color? GetReticleColor(int reticleListPosition)
        {
            if ((reticleListPosition < 0) || (reticleListPosition >= m_reticleList.Count))
            {
                return null;
            }
            return m_reticleList[reticleListPosition].GetReticleEtoColor();
        }

        public Eto.Drawing.Color? GetExtMaskColor(int reticleListPosition)
        {
            if ((reticleListPosition < 0) || (reticleListPosition >= m_reticleList.Count))
            {
                return null;
            }
            return m_reticleList[reticleListPosition].GetExtMaskEtoColor();
        }

        public bool? GetExtMaskDrawn(int reticleListPosition)
        {
            if ((reticleListPosition < 0) || (reticleListPosition >= m_reticleList.Count))
            {
                return null;
            }
            return m_reticleList[reticleListPosition].GetExtMaskDraw();
        }

        /// <summary>
        /// Syncs with Rhino first, so a zoom made in Rhino shows up in the returned real lens
        /// length.
        /// </summary>
        public double GetCurrentViewportLensLength()
        {
            UpdateLensMultiplier();
            return GetLensLength();
        }

        /// <summary>
        /// Rejects zero, negative and NaN values. Nothing is recomputed here; the next
        /// UpdateLensMultiplier pushes the new length to Rhino.
        /// </summary>
        public bool SetLensLength(double lensLength)
        {
            if (lensLength > 0)
            {
                m_lens.SetLensLength(lensLength);
                mb_lensChangedHere = true;
                return true;
            }
            return false;
        }

        public RhinoViewport GetViewport()
        {
            return m_viewport;
        }

        public RhinoView GetView()
        {
            return m_view;
        }

        /// <summary>
        /// Solo ends first, keeping the current view size, so the saved visibility is restored
        /// before the list changes.
        /// </summary>
        public void AddReticle(float aspect, Eto.Drawing.Color reticleColor, int reticleLineWeight, bool drawExtMask, Eto.Drawing.Color extMaskColor)
        {
            EndSolo(false);
            Reticle newReticle = new Reticle(aspect, reticleColor, reticleLineWeight, drawExtMask, extMaskColor);
            m_reticleList.Add(newReticle);
            SortReticles();
        }

        /// <summary>
        /// The gate reticle can never be removed, so position 0 stays occupied after SortReticles.
        /// </summary>
        public bool RemoveReticle(Reticle reticle)
        {
            if (reticle == null || reticle.GetIsCameraGate())
            {
                return false;
            }
            EndSolo(false);
            bool removed = m_reticleList.Remove(reticle);
            if (removed)
            {
                UpdateReticles();
            }
            return removed;
        }

        /// <summary>
        /// Takes the gate out, sorts the rest with Reticle's own ordering and puts the gate back at
        /// position 0. It reads position 0 directly, so it relies on the list being non-empty,
        /// which holds because the constructor-added gate is never removed. If no gate is found at
        /// all, the list is left unsorted.
        /// </summary>
        public void SortReticles()
        {
            GateReticle gateReticle = m_reticleList[0] as GateReticle;
            if (gateReticle != null)
            {
                m_reticleList.RemoveAt(0);
                m_reticleList.Sort();
                m_reticleList.Insert(0, gateReticle);
            }
            else
            {
                for (int i = 0; i < m_reticleList.Count; i++)
                {
                    if (m_reticleList[i].GetIsCameraGate())
                    {
                        GateReticle temp = m_reticleList[i] as GateReticle;
                        m_reticleList.RemoveAt(i);
                        m_reticleList.Sort();
                        m_reticleList.Insert(0, temp);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Orthographic or parallel viewports switch drawing off and return 0. Perspective
        /// viewports get a multiplier: the 35mm-equivalent frame width divided by the effective
        /// gate width, times the share of the viewport width the gate covers. Then the lens is
        /// synced in whichever direction changed last.
        /// </summary>
        public double UpdateLensMultiplier()
        {
            double effectiveMult = 0;
            if (!m_viewport.IsPerspectiveProjection)
            {
                mb_DrawReticles = false;
                SyncMaskConduit();
            }
            else
            {
                GateLayout gate = ComputeGateLayout();
                if (!gate.Valid)
                {
                    // With no usable layout, m_lensMult and the change flag are left as they were.
                    return effectiveMult;
                }

                Rectangle screenRect = m_viewport.Bounds;
                double viewPortAspect = (double)screenRect.Width / screenRect.Height;
                // A 24-unit frame height is assumed, widened by the viewport aspect when
                // landscape. For example, 1600x900 gives 24 × 1.778 ≈ 42.67.
                double sensorWidth = (viewPortAspect>1) ? 24 * viewPortAspect : 24;

                // Example: 42.67 / 24.89 mm gate × (1200 px gate / 1600 px viewport) ≈ 1.286, so a
                // 50 mm real lens maps to about 64.3 mm in Rhino.
                m_lensMult = sensorWidth / GetEffectiveGateWidth() * (gate.Width / screenRect.Width);
                effectiveMult = m_lensMult;

                double rhinoCurrentLens = m_viewport.Camera35mmLensLength;
                // Rhino drives only when its lens moved since it was last seen, nothing was
                // changed here, and the multiplier is positive; then the real lens is Rhino's lens
                // divided by the multiplier.
                if ((Double.IsNaN(m_lastRhinoLens) ||
                    Math.Abs(rhinoCurrentLens - m_lastRhinoLens) > .0001) && (!mb_lensChangedHere) && m_lensMult > 0)
                {
                    m_lens.SetLensLength(rhinoCurrentLens / m_lensMult);
                    m_lastRhinoLens = rhinoCurrentLens;
                }
                else
                {
                    // Otherwise the real lens drives: its equivalent is written to Rhino only when
                    // it differs, and the value Rhino then reports becomes the last-seen lens.
                    double equivLens = m_lens.getLensLength() * m_lensMult;
                    if (Math.Abs(rhinoCurrentLens - equivLens) > .000001)
                    {
                        m_viewport.Camera35mmLensLength = equivLens;
                    }
                    m_lastRhinoLens = m_viewport.Camera35mmLensLength;
                }

                // Clearing the flag lets later zooms in Rhino flow back into the real lens.
                mb_lensChangedHere = false;
            }
            return effectiveMult;
        }

        /// <summary>
        /// Sorts first so position 0 is the gate when the headroom pass below uses it as the pin
        /// rectangle.
        /// </summary>
        public void UpdateReticles()
        {
            SortReticles();
            foreach(Reticle reticle in m_reticleList)
            {
                reticle.UpdateReticleRects(this);
            }
            // Common headroom moves every non-gate reticle so its top edge sits at the highest
            // visible non-gate top, which is the smallest y in screen pixels.
            if (mb_commonHeadroom && m_reticleList.Count > 1)
            {
                int commonTop = int.MaxValue;
                foreach(Reticle reticle in m_reticleList)
                {
                    if (!reticle.GetIsCameraGate() && reticle.GetVisible())
                    {
                        commonTop = Math.Min(commonTop, reticle.GetTop());
                    }
                }
                // If no non-gate reticle is visible, commonTop stays at int.MaxValue and nothing
                // is aligned.
                if (commonTop != int.MaxValue)
                {
                    Rectangle pinRect = m_reticleList[0].GetRectangle();
                    // Aligned reticles are kept inside the gate rectangle when the gate is visible
                    // and inside the viewport bounds otherwise.
                    Rectangle confinementRect = GetGateEnabled() ? pinRect : m_viewport.Bounds;
                    foreach (Reticle reticle in m_reticleList)
                    {
                        if (!reticle.GetIsCameraGate())
                        {
                            reticle.AlignTop(commonTop, pinRect, confinementRect);
                        }
                    }
                }
            }
        }

        public void SetCommonHeadroom(bool commonHeadroom)
        {
            mb_commonHeadroom = commonHeadroom;
            UpdateReticles();
            m_view.Redraw();
        }

        public bool GetShowText()
        {
            return mb_showText;
        }

        public void SetShowText(bool show)
        {
            mb_showText = show;
            m_view.Redraw();
        }

        public ViewportTextSettings GetTextSettings()
        {
            return m_textSettings;
        }

        public void SetTextSettings(ViewportTextSettings settings)
        {
            m_textSettings = settings;
            m_view.Redraw();
        }

        public bool GetShowHeight()
        {
            return mb_showHeight;
        }

        /// <summary>
        /// Turning the display on forces a fresh measurement, because the cached value may belong
        /// to an old camera position.
        /// </summary>
        public void SetShowHeight(bool show)
        {
            mb_showHeight = show;
            if (show)
            {
                UpdateCameraHeight(true);
            }
            m_view.Redraw();
        }

        /// <summary>
        /// Null when the height is hidden or has never been measured.
        /// </summary>
        public double? GetCameraHeight()
        {
            if (!mb_showHeight || !mb_heightValid)
            {
                return null;
            }
            return m_cameraHeight;
        }

        /// <summary>
        /// Re-measures the camera height only when the camera or construction
        /// plane has actually moved (or <paramref name="force"/> is set).
        /// </summary>
        public void UpdateCameraHeight(bool force)
        {
            if (!mb_showHeight)
            {
                return;
            }
            // Only the plane's origin and Z axis are compared, within SqrtEpsilon; a rotation of
            // the plane about its Z axis does not trigger a new measurement.
            Point3d camera = m_viewport.CameraLocation;
            Plane cplane = m_viewport.ConstructionPlane();
            if (!force && mb_heightValid
                && camera.EpsilonEquals(m_heightCameraLocation, RhinoMath.SqrtEpsilon)
                && cplane.Origin.EpsilonEquals(m_heightCPlane.Origin, RhinoMath.SqrtEpsilon)
                && cplane.ZAxis.EpsilonEquals(m_heightCPlane.ZAxis, RhinoMath.SqrtEpsilon))
            {
                return;
            }
            // The second result of the measurement is discarded; only the height is kept.
            m_cameraHeight = CameraHeight.Measure(m_view.Document ?? RhinoDoc.ActiveDoc, m_viewport, out _);
            m_heightCameraLocation = camera;
            m_heightCPlane = cplane;
            mb_heightValid = true;
        }

        // --- Solo viewing (show one reticle full-screen) --------------------

        public Reticle GetSoloReticle()
        {
            return m_soloReticle;
        }

        /// <summary>
        /// Compared by reference, so an equal but distinct reticle does not count as soloed.
        /// </summary>
        public bool IsSoloed(Reticle reticle)
        {
            return reticle != null && ReferenceEquals(reticle, m_soloReticle);
        }

        /// <summary>
        /// A reticle's "normal" visibility — what it was before Solo hid other
        /// reticles.
        /// </summary>
        public bool GetNormalVisible(Reticle reticle)
        {
            // The saved value is used only while solo is active and the reticle was in the list
            // when solo began; otherwise the reticle's current visibility is its normal one.
            if (m_soloReticle != null && m_soloSavedVisible.TryGetValue(reticle, out bool saved))
            {
                return saved;
            }
            return reticle.GetVisible();
        }

        /// <summary>
        /// Shows only <paramref name="reticle"/> while the viewport is resized
        /// to exactly its aspect.
        /// </summary>
        public void Solo(Reticle reticle)
        {
            if (reticle == null || !m_reticleList.Contains(reticle))
            {
                return;
            }
            // When switching soloed reticles, the pre-solo view size is not overwritten, so
            // EndSolo still returns to the size from before any solo.
            if (m_soloReticle != null)
            {
                // Switching soloed reticles: restore the previous one first.
                RestoreSoloVisibility();
            }
            else
            {
                m_soloSavedViewSize = m_view.Size;
            }
            // The snapshot is taken after any earlier solo's visibility was restored, so it holds
            // the normal visibility and not the previous solo's.
            m_soloSavedVisible.Clear();
            foreach (Reticle r in m_reticleList)
            {
                m_soloSavedVisible[r] = r.GetVisible();
            }
            foreach (Reticle r in m_reticleList)
            {
                // The gate stays visible only when the gate itself is the one soloed; among the
                // other reticles, only the soloed one stays visible.
                if (r.GetIsCameraGate())
                {
                    r.SetVisible(reticle.GetIsCameraGate());
                }
                else
                {
                    r.SetVisible(ReferenceEquals(r, reticle));
                }
            }
            m_soloReticle = reticle;
            // Solo needs drawing on; SetMaskStatus also updates the shared watch status.
            if (!mb_DrawReticles)
            {
                SetMaskStatus(true);
            }

            double targetAspect = reticle.GetIsCameraGate() ? GetEffectiveGateAspect() : reticle.GetAspect();
            ResizeViewportToAspect(targetAspect);
            Refit();
            // The next size check belongs to our own resize — it records the size to expect.
            m_soloExpectedSize = Size.Empty;
            // With one settle call and an empty expected size, the first CheckSoloSize after this
            // only records the new viewport size; the second one starts comparing.
            m_soloSettleIdles = 1;
        }

        /// <summary>
        /// Restores visibility and, optionally, the viewport size captured
        /// before Solo.
        /// </summary>
        public void EndSolo(bool restoreViewSize)
        {
            if (m_soloReticle == null)
            {
                return;
            }
            RestoreSoloVisibility();
            m_soloReticle = null;
            m_soloSavedVisible.Clear();
            if (restoreViewSize && !m_soloSavedViewSize.IsEmpty)
            {
                // A failed resize is ignored, and the saved size is cleared either way.
                try
                {
                    m_view.Size = m_soloSavedViewSize;
                }
                catch
                {
                }
            }
            m_soloSavedViewSize = Size.Empty;
            // Visibility, and possibly view size, changed, so the lens multiplier and reticle
            // rectangles must be recomputed.
            Refit();
        }

        private void RestoreSoloVisibility()
        {
            // Reticles removed from the list while soloed are skipped rather than given back their
            // visibility.
            foreach (KeyValuePair<Reticle, bool> saved in m_soloSavedVisible)
            {
                if (m_reticleList.Contains(saved.Key))
                {
                    saved.Key.SetVisible(saved.Value);
                }
            }
        }

        /// <summary>
        /// Checks whether the viewport was resized while soloed. Early
        /// expected-size events just record the post-resize size (see
        /// <see cref="Solo"/>); a change of more than 2px exits solo and
        /// reports it.
        /// </summary>
        public bool CheckSoloSize()
        {
            // Returns true only when this call ended solo. Example: expected 1200x675, actual
            // 1201x676 stays in solo; actual 1210x675 ends it.
            if (m_soloReticle == null)
            {
                return false;
            }
            if (m_soloSettleIdles > 0 || m_soloExpectedSize.IsEmpty)
            {
                m_soloSettleIdles = Math.Max(0, m_soloSettleIdles - 1);
                m_soloExpectedSize = m_viewport.Size;
                return false;
            }
            Size actual = m_viewport.Size;
            if (Math.Abs(actual.Width - m_soloExpectedSize.Width) <= 2
                && Math.Abs(actual.Height - m_soloExpectedSize.Height) <= 2)
            {
                return false;
            }
            EndSolo(restoreViewSize: false);
            Rhino.RhinoApp.WriteLine("Camera Tools: solo is off (the viewport was resized).");
            return true;
        }

        /// <summary>
        /// Resizes the view so its viewport area has the given aspect ratio,
        /// keeping the non-viewport margin. When the needed height doesn't fit
        /// on screen, the width is adjusted instead.
        /// </summary>
        private void ResizeViewportToAspect(double aspect)
        {
            if (aspect <= 0)
            {
                return;
            }
            try
            {
                Size vp = m_viewport.Size;
                if (vp.Width <= 0 || vp.Height <= 0)
                {
                    return;
                }
                Size view = m_view.Size;
                int marginW = Math.Max(0, view.Width - vp.Width);
                int marginH = Math.Max(0, view.Height - vp.Height);

                int vpW = vp.Width;
                int vpH = (int)Math.Round(vpW / aspect);
                int maxH = MaxViewportHeight(marginH);
                // If the derived height does not fit on screen, the height is kept and the width
                // follows: at aspect 1.0 with room for 700 px, a 1200x900 viewport becomes
                // 900x900.
                if (vpH > maxH)
                {
                    vpH = vp.Height;
                    vpW = (int)Math.Round(vpH * aspect);
                }
                m_view.Size = new Size(vpW + marginW, vpH + marginH);

                // The viewport may end up off the requested aspect; recompute
                // the width from the height it actually got.
                Size got = m_viewport.Size;
                // A second pass runs only when the result is more than 0.01 off the requested
                // aspect; it recomputes the width from the height the viewport actually got.
                if (got.Height > 0
                    && Math.Abs(got.Width / (double)got.Height - aspect) > 0.01)
                {
                    int vpH2 = (int)Math.Round(got.Height * aspect);
                    m_view.Size = new Size(vpH2 + marginW, got.Height + marginH);
                }
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("Camera Tools: couldn't resize the viewport ({0}).", ex.Message);
            }
        }

        /// <summary>
        /// Max viewport height (px) so the window fits on its screen.
        /// int.MaxValue when unknown or plenty of room.
        /// </summary>
        private int MaxViewportHeight(int extraHeight)
        {
            try
            {
                Rectangle window = m_view.ScreenRectangle;
                Eto.Forms.Screen screen = Eto.Forms.Screen.FromPoint(new Eto.Drawing.PointF(
                    window.X + window.Width / 2f, window.Y + 1));
                if (screen == null)
                {
                    return int.MaxValue;
                }
                float scale = screen.Scale > 0 ? screen.Scale : 1f;
                int avail = (int)((double)(screen.WorkingArea.Bottom * scale) - window.Top) - extraHeight;
                return avail > 50 ? avail : int.MaxValue;
            }
            catch
            {
                return int.MaxValue;
            }
        }

        // --- Viewport locks (height / level) --------------------------------

        public bool GetLockHeight()
        {
            return mb_lockHeight;
        }

        public bool GetLockLevel()
        {
            return mb_lockLevel;
        }

        public bool AnyLock => mb_lockHeight || mb_lockLevel;

        public double GetLockedHeight()
        {
            return m_lockedHeight;
        }

        /// <summary>
        /// Turning the height lock on captures the current elevation as the height to hold.
        /// </summary>
        public void SetLockHeight(bool on)
        {
            mb_lockHeight = on;
            if (on)
            {
                m_lockedHeight = CameraElevation();
            }
            OnLocksChanged();
        }

        public void SetLockLevel(bool on)
        {
            mb_lockLevel = on;
            OnLocksChanged();
        }

        /// <summary>
        /// Only the height lock stores a value; the level lock has nothing to recapture.
        /// </summary>
        public void RecaptureLocks()
        {
            if (mb_lockHeight)
            {
                m_lockedHeight = CameraElevation();
            }
        }

        /// <summary>
        /// Dot product of the camera's offset from the plane origin with the plane normal; with the
        /// origin at 0 and Z up, a camera at z = 1.7 gives 1.7, and a camera below the plane gives
        /// a negative value.
        /// </summary>
        private double CameraElevation()
        {
            Plane plane = m_viewport.ConstructionPlane();
            return (m_viewport.CameraLocation - plane.Origin) * plane.ZAxis;
        }

        /// <summary>
        /// While any lock is on, the reference distance is captured, both event watchers are
        /// switched on and the locks are applied at once. The conduit is resynced either way
        /// because it also counts locks.
        /// </summary>
        private void OnLocksChanged()
        {
            if (AnyLock)
            {
                m_lockReferenceDistance = m_viewport.CameraLocation.DistanceTo(m_viewport.CameraTarget);
                CameraEventHandler.Instance.SetEventWatcher(true);
                CameraEventHandler.Instance.SetViewModifiedWatcher(true);
                EnforceLocks();
            }
            SyncMaskConduit();
            m_view.Redraw();
        }

        /// <summary>
        /// Minimum target distance = the configured percentage of the model
        /// size (falling back to the camera→target distance at lock time).
        /// 0 when the percentage is disabled.
        /// </summary>
        public double MinTargetDistance()
        {
            double percent = LockSettings.MinTargetPercent;
            if (percent <= 0)
            {
                return 0;
            }
            double modelSize = SceneSize.Get(m_view.Document ?? RhinoDoc.ActiveDoc);
            if (modelSize <= 0)
            {
                modelSize = m_lockReferenceDistance;
            }
            return modelSize * percent / 100.0;
        }

        /// <summary>
        /// Adjusts camera + target so the lock constraints hold, preserving the
        /// view direction as much as possible. Returns true if the camera moved.
        /// </summary>
        public bool EnforceLocks()
        {
            if (!AnyLock || !m_viewport.IsPerspectiveProjection)
            {
                return false;
            }

            Plane plane = m_viewport.ConstructionPlane();
            Point3d camera = m_viewport.CameraLocation;
            Point3d target = m_viewport.CameraTarget;
            Vector3d cameraUp = m_viewport.CameraUp;
            // The distance is floored at 1 so that the tolerance below does not shrink to nothing
            // for a camera sitting almost on its target.
            double distance = Math.Max(1.0, camera.DistanceTo(target));
            double eps = 1e-7 * distance; // tiny-delta guard

            Point3d c = camera;
            Point3d t = target;

            // Height: translate both by the elevation difference (direction kept).
            if (mb_lockHeight)
            {
                // Camera and target move by the same shift along the plane normal, so the view
                // direction is unchanged.
                double delta = m_lockedHeight - ((camera - plane.Origin) * plane.ZAxis);
                if (Math.Abs(delta) > eps)
                {
                    Vector3d shift = plane.ZAxis * delta;
                    c += shift;
                    t += shift;
                }
            }

            // Level: swing the target back onto the horizontal through the camera.
            if (mb_lockLevel)
            {
                Vector3d toTarget = t - c;
                double targetDistance = toTarget.Length;
                // The view vector is projected onto the plane and rescaled to its old length. When
                // the camera looks straight along the normal, Unitize fails and the target is left
                // where it is.
                Vector3d candidate = toTarget - (plane.ZAxis * (toTarget * plane.ZAxis));
                if (candidate.Unitize())
                {
                    t = c + candidate * targetDistance;
                }
            }

            // Min target distance: keep the target at least this far from the camera.
            Vector3d direction = t - c;
            double minTarget = MinTargetDistance();
            // Only pulls the target outward; a target already farther than the minimum is not
            // moved.
            if (minTarget > 0 && direction.Length < minTarget && direction.Unitize())
            {
                t = c + direction * minTarget;
            }

            Vector3d view = t - c;
            if (view.IsTiny(eps))
            {
                return false; // camera on the target — cannot constrain
            }

            bool twist = false;
            // Twist is handled only when the view is more than 0.5° away from the plane normal;
            // IsParallelTo returns 0 in that case.
            if (mb_lockLevel && view.IsParallelTo(plane.ZAxis, RhinoMath.ToRadians(0.5)) == 0)
            {
                // Twist correction: level the up vector to the plane normal.
                Vector3d rightTilt = Vector3d.CrossProduct(Vector3d.CrossProduct(view, plane.ZAxis), view);
                rightTilt.Unitize();
                Vector3d upUnit = cameraUp;
                upUnit.Unitize();
                twist = (upUnit * rightTilt) < 0.999999999;
                cameraUp = plane.ZAxis;
            }

            // The viewport is written only when a point moved beyond the tolerance or twist was
            // found, so a camera that already meets the locks is not touched.
            if (camera.DistanceTo(c) > eps || target.DistanceTo(t) > eps || twist)
            {
                // Locations first, then the up vector.
                m_viewport.SetCameraLocations(t, c);
                m_viewport.CameraUp = cameraUp;
                return true;
            }
            return false;
        }

        public ViewportSettings GetSettings()
        {
            // The gate's settings are stored apart from Reticles, which only gets the non-gate
            // reticles, in list order.
            ViewportSettings settings = new ViewportSettings
            {
                ViewportId = m_viewport.Id,
                ViewportName = m_viewport.Name,
                Drawing = mb_DrawReticles,
                Camera = m_Camera?.Clone(),
                LensLength = m_lens.getLensLength(),
                Anamorphic = m_lens.GetAnamorphic(),
                AnamorphicSqueeze = m_lens.GetAnamorphicStretch(),
                CommonHeadroom = mb_commonHeadroom,
                ShowHeight = mb_showHeight,
                ShowText = mb_showText,
                Text = m_textSettings.Clone(),
                Gate = m_gateMask.ToSettings()
            };
            foreach (Reticle reticle in m_reticleList)
            {
                if (!reticle.GetIsCameraGate())
                {
                    settings.Reticles.Add(reticle.ToSettings());
                }
            }

            // While soloed, the visible set belongs to solo — persist the
            // normal visibility saved before solo.
            if (m_soloReticle != null)
            {
                if (settings.Gate != null && m_soloSavedVisible.TryGetValue(m_gateMask, out bool gateSaved))
                {
                    settings.Gate.Visible = gateSaved;
                }
                // reticleIndex walks the non-gate reticles in the same order they were added to
                // settings.Reticles, so each saved visibility lands on the matching entry.
                int reticleIndex = 0;
                foreach (Reticle reticle in m_reticleList)
                {
                    if (reticle.GetIsCameraGate())
                    {
                        continue;
                    }
                    if (reticleIndex < settings.Reticles.Count
                        && m_soloSavedVisible.TryGetValue(reticle, out bool saved))
                    {
                        settings.Reticles[reticleIndex].Visible = saved;
                    }
                    reticleIndex++;
                }
            }
            return settings;
        }

        /// <summary>
        /// Solo is dropped without restoring visibility, because the visibility stored in the
        /// settings replaces it.
        /// </summary>
        public void ApplySettings(ViewportSettings settings)
        {
            if (settings == null)
            {
                return;
            }
            m_soloReticle = null;
            m_soloSavedVisible.Clear();

            // Resolve the camera from the library: prefer the library entry
            // matching the stored camera; fall back to the stored camera when
            // the library no longer has it.
            if (settings.Camera != null
                && settings.Camera.GateWidth > 0
                && settings.Camera.GateHeight > 0)
            {
                m_Camera = CameraLibrary.Cameras.Find(c => CameraLibrary.SameCamera(c, settings.Camera))
                    ?? settings.Camera;
            }

            // Squeeze and lens length are applied only when positive; otherwise the current values
            // stay.
            m_lens.SetAnamorphicStatus(settings.Anamorphic);
            if (settings.AnamorphicSqueeze > 0)
            {
                m_lens.SetAnamorphicStretch((float)settings.AnamorphicSqueeze);
            }
            if (settings.LensLength > 0)
            {
                m_lens.SetLensLength(settings.LensLength);
            }

            mb_commonHeadroom = settings.CommonHeadroom;
            mb_showHeight = settings.ShowHeight;
            mb_showText = settings.ShowText;
            m_textSettings = settings.Text?.Clone()
                ?? ViewportTextDefaults.CreateFor(m_view.Document ?? RhinoDoc.ActiveDoc);
            // Both the cloned text settings and the fresh defaults go through Normalize.
            m_textSettings.Normalize();

            // The gate aspect is set from the resolved camera and squeeze before the stored gate
            // settings are applied.
            m_gateMask.SetAspect(GetEffectiveGateAspect());
            m_gateMask.ApplySettings(settings.Gate);

            // Every non-gate reticle is replaced; the gate object stays at its place so position 0
            // and m_gateMask remain the same instance.
            m_reticleList.RemoveAll(r => !r.GetIsCameraGate());
            foreach (ReticleSettings saved in settings.Reticles)
            {
                // Null entries and entries with an aspect of 0 or less are skipped.
                if (saved == null || saved.Aspect <= 0)
                {
                    continue;
                }
                Reticle reticle = new Reticle(saved.Aspect, Eto.Drawing.Colors.BlueViolet);
                reticle.ApplySettings(saved);
                m_reticleList.Add(reticle);
            }
            SortReticles();

            // With the last-seen lens cleared and the flag off, UpdateLensMultiplier takes the
            // lens from Rhino's current 35mm value divided by the new multiplier, whenever the
            // layout is valid and the multiplier is positive.
            m_lastRhinoLens = Double.NaN;
            mb_lensChangedHere = false;
            UpdateLensMultiplier();
            UpdateReticles();
            if (mb_showHeight)
            {
                UpdateCameraHeight(true);
            }
        }

        public bool GetGateEnabled()
        {
            return m_gateMask.GetVisible();
        }

        /// <summary>
        /// Gate visibility changes how ComputeGateLayout sizes the zone, so a full Refit follows.
        /// </summary>
        public void SetGateEnabled(bool enabled)
        {
            m_gateMask.SetVisible(enabled);
            Refit();
        }

        // --- Geometry helpers ------------------------------------------------

        public void Refit()
        {
            mb_lensChangedHere = true;
            UpdateLensMultiplier();
            UpdateReticles();
            m_view.Redraw();
        }

        /// <summary>
        /// The pixel zone the camera's gate maps to: the largest gate-aspect
        /// rect that fits the viewport; when the gate is off, scaled by the
        /// largest visible non-gate reticle overhang so every mask fits inside.
        /// </summary>
        public GateLayout ComputeGateLayout()
        {
            GateLayout layout = new GateLayout();
            Rectangle screenRect = m_viewport.Bounds;
            if (screenRect.Width <= 0 || screenRect.Height <= 0)
            {
                return layout;
            }
            double gateAspect = GetEffectiveGateAspect();
            if (gateAspect <= 0)
            {
                return layout;
            }

            double overhangW = 1.0;
            double overhangH = 1.0;
            // With the gate hidden, the zone is widened or heightened so the widest and tallest
            // visible masks fit inside the viewport. The gate rectangle can then extend beyond the
            // viewport.
            if (!GetGateEnabled())
            {
                // Masks may overhang the gate; size the zone off the largest mask.
                double maxOverW = 0;
                double maxOverH = 0;
                foreach (Reticle reticle in m_reticleList)
                {
                    if (reticle.GetIsCameraGate() || !reticle.GetVisible() || reticle.GetAspect() <= 0)
                    {
                        continue;
                    }
                    double maskAspect = reticle.GetAspect();
                    // A mask wider than the gate overhangs in height, and a narrower mask
                    // overhangs in width. Example: gate 1.5, mask 2.39 gives overH ≈ 0.628, and a
                    // mask of 1.0 gives overW ≈ 0.667.
                    double overW = maskAspect >= gateAspect ? 1.0 : maskAspect / gateAspect;
                    double overH = maskAspect >= gateAspect ? gateAspect / maskAspect : 1.0;
                    maxOverW = Math.Max(maxOverW, overW);
                    maxOverH = Math.Max(maxOverH, overH);
                }
                // If no visible mask qualifies, both factors stay at 1 and the zone is the gate
                // itself.
                if (maxOverW > 0 && maxOverH > 0)
                {
                    overhangW = maxOverW;
                    overhangH = maxOverH;
                }
            }

            double zoneAspect = gateAspect * overhangW / overhangH;
            double windowAspect = (double)screenRect.Width / screenRect.Height;
            double width;
            double height;
            // Example with the gate visible: gate 1.5 in a 1600x900 viewport (1.78) is pillar
            // mode, giving 1350x900. With the gate hidden and a 2.39 mask, the zone aspect is
            // 2.39, which is letter mode: 1600x669.5.
            if (windowAspect <= zoneAspect)
            {
                width = screenRect.Width;          // letter mode
                height = screenRect.Width / zoneAspect;
            }
            else
            {
                height = screenRect.Height;        // pillar mode
                width = screenRect.Height * zoneAspect;
            }
            // Dividing by the overhang turns the zone back into gate size: 669.5 / 0.628 ≈ 1066.7,
            // so the 1600x1066.7 gate is taller than the viewport while the 2.39 mask fits it.
            layout.Width = width / overhangW;
            layout.Height = height / overhangH;
            // The gate is always centred on the viewport bounds.
            layout.CenterX = screenRect.X + screenRect.Width / 2.0;
            layout.CenterY = screenRect.Y + screenRect.Height / 2.0;
            layout.Valid = true;
            return layout;
        }

        /// <summary>
        /// Each edge is rounded on its own, so width and height can differ by a pixel from the
        /// layout's sizes; an invalid layout falls back to the whole viewport.
        /// </summary>
        public Rectangle GetGatePixelRect()
        {
            GateLayout layout = ComputeGateLayout();
            if (!layout.Valid)
            {
                return m_viewport.Bounds;
            }
            int left = (int)Math.Round(layout.CenterX - layout.Width / 2.0);
            int top = (int)Math.Round(layout.CenterY - layout.Height / 2.0);
            int right = (int)Math.Round(layout.CenterX + layout.Width / 2.0);
            int bottom = (int)Math.Round(layout.CenterY + layout.Height / 2.0);
            return Rectangle.FromLTRB(left, top, right, bottom);
        }

        /// <summary>
        /// Position 0 holds the gate after SortReticles; null only for an empty list.
        /// </summary>
        public Reticle GetGateReticle()
        {
            if (m_reticleList.Count <= 0)
            {
                return null;
            }
            return m_reticleList[0];
        }

        public Camera GetCamera()
        {
            return m_Camera;
        }

        //********************* Draw function *********************

        public static void SyncMaskConduit()
        {
            s_DrawMasks.Enabled = WatchedViewports.CheckAllWatchStatus()
                || WatchedViewports.AnyLocks();
        }

        public void Redraw()
        {
            m_view.Redraw();
        }

        public bool Equals(WatchedViewport other)
        {
            if (other == null)
            {
                return false;
            }
            // Reference identity is a shortcut; otherwise only the viewport Guid is compared.
            if (object.ReferenceEquals(this, other))
            {
                return true;
            }
            return m_viewportID.Equals(other.m_viewportID);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            // Exact type match is required, so a derived type never equals a WatchedViewport.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }
            return Equals((WatchedViewport)obj);
        }

        /// <summary>
        /// Hashes the same Guid that Equals compares, keeping the two consistent.
        /// </summary>
        public override int GetHashCode()
        {
            return m_viewportID.GetHashCode();
        }

        /// <summary>Pixel geometry of the camera gate zone inside the viewport.</summary>
        public struct GateLayout
        {
            /// <summary>
            /// False in a default instance, which ComputeGateLayout returns unchanged when no
            /// layout can be computed.
            /// </summary>
            public bool Valid;
            public double CenterX;
            public double CenterY;
            public double Width;
            public double Height;
        }
    }
}
