/*
 * Models one framing rectangle of a given aspect on a viewport, along with its colour, line
 * weight, matte and overlay options such as the centre mark, thirds grid, aspect label and safe
 * frame. UpdateReticleRects derives pixel rectangles. The camera gate takes the viewport's gate
 * rectangle, while every other reticle is fitted, centred, inside the rectangle last computed for
 * the reticle at index 0 of the viewport's list. From that main rectangle, four mask strips and
 * the safe-frame rectangle are derived. ToSettings and ApplySettings copy the adjustable
 * properties out and back in. GateReticle is the subclass that marks the camera gate.
 */
using Eto.Drawing;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace CameraTools
{
    public class Reticle : IComparable<Reticle>
    {
        protected bool mb_drawExtMask = false;
        protected Color m_reticleColor = Colors.DarkBlue;
        protected int m_reticleLineWeight = 2;
        protected Color m_extMaskColor = Color.FromArgb(128, 128, 128, 128);

        protected int m_safeActionFrameWeight;
        protected Color m_safeActionFrameColor = Colors.DarkRed;
        protected double m_safeActionFramePercentage = 3.5;

        protected bool mb_IsCameraGate = false;
        protected bool mb_centerMark = false;
        // How (if at all) the thirds grid is drawn. Stored rather than an "on" switch so the reticles can cycle off / dots / lines.
        protected ThirdsMarkers m_thirds = ThirdsMarkers.Off;
        protected bool mb_visible = true;
        protected bool mb_showAspectLabel = false;
        /// <summary>
        /// This is a percentage. 100 means no safe frame, and both the setter and ApplySettings
        /// keep it between 50 and 100.
        /// </summary>
        protected double m_safeFrameCoverage = 100;
        public bool GetIsCameraGate() => mb_IsCameraGate;
        public bool GetCenterMark() => mb_centerMark;
        public void SetCenterMark(bool show) => mb_centerMark = show;
        public ThirdsMarkers GetThirds() => m_thirds;
        public void SetThirds(ThirdsMarkers thirds) => m_thirds = thirds;
        // Steps to the next style: off -> dots -> lines -> off.
        public ThirdsMarkers CycleThirds()
        {
            m_thirds = (m_thirds == ThirdsMarkers.Off) ? ThirdsMarkers.Dots
                     : (m_thirds == ThirdsMarkers.Dots) ? ThirdsMarkers.Lines
                     : ThirdsMarkers.Off;
            return m_thirds;
        }
        // Whether to draw the "2.39:1" style aspect label.
        public bool GetShowAspectLabel() => mb_showAspectLabel;
        public void SetShowAspectLabel(bool show) => mb_showAspectLabel = show;
        public double GetSafeFrameCoverage() => m_safeFrameCoverage;
        public bool HasSafeFrame() => m_safeFrameCoverage < 100;
        /// <summary>
        /// Out-of-range values are clamped, so 120 becomes 100 and 30 becomes 50. The safe frame is
        /// then recomputed at once from the current main rectangle.
        /// </summary>
        public void SetSafeFrameCoverage(double coverage) { m_safeFrameCoverage = Math.Max(50, Math.Min(100, coverage)); UpdateSafeFrame(); }
        public System.Drawing.Rectangle GetSafeFrameRect() => m_SafeFrame;
        /// <summary>
        /// Both insets come from the height. For example, a height of 400 at 90% coverage gives an
        /// inset of round(400 * 10 / 200) = 20. The frame is then X+20, Y+20, width-40 by
        /// height-40, which is the same pixel margin on every side, clamped to a size of at least
        /// zero.
        /// </summary>
        private void UpdateSafeFrame()
        {
            // Inset the reticle by the coverage from each edge (horizontal == vertical).
            int inset = (int)Math.Round(m_MainReticle.Height * (100 - m_safeFrameCoverage) / 200);
            m_SafeFrame = new System.Drawing.Rectangle(
                m_MainReticle.X + inset,
                m_MainReticle.Y + inset,
                Math.Max(0, m_MainReticle.Width - 2 * inset),
                Math.Max(0, m_MainReticle.Height - 2 * inset));
        }

        /// <summary>
        /// The safe frame changes only in UpdateSafeFrame, so it is stale after the main rectangle
        /// is edited directly until the masks are next recomputed.
        /// </summary>
        protected System.Drawing.Rectangle m_SafeFrame;

        /// <summary>
        /// This is the reticle's own rectangle in viewport pixels. All the masks and the safe frame
        /// are measured from it.
        /// </summary>
        protected System.Drawing.Rectangle m_MainReticle;

        protected System.Drawing.Rectangle m_LeftMask;

        protected System.Drawing.Rectangle m_TopMask;

        protected System.Drawing.Rectangle m_RightMask;

        protected System.Drawing.Rectangle m_BottomMask;

        protected System.Drawing.Rectangle m_viewportBounds;

        protected Point2d m_centerPoint;

        private Reticle m_gateReticle;

        private Point2d m_gateCenterPoint;

        /// <summary>
        /// -1 marks an unset aspect. UpdateReticleRects replaces any value of zero or below with 1
        /// before dividing.
        /// </summary>
        protected float m_aspect = -1;

        protected List<System.Drawing.Rectangle> m_extMasks = new List<System.Drawing.Rectangle>();

        private float m_gateAspect = -1;

        /// <summary>
        /// The aspect stays -1 and the matte is on. GateReticle builds on this constructor.
        /// </summary>
        public Reticle()
        {
            m_reticleColor = Colors.DarkBlue;
            m_reticleLineWeight = 1;
            mb_drawExtMask = true;
            m_extMaskColor = Color.FromArgb(128, 128, 128, 128);
        }
        /// <summary>
        /// The camera's gate aspect is taken as it is. Unlike the float constructors, this one does
        /// not check that it is positive.
        /// </summary>
        public Reticle(Camera camera, Color reticleColor, int reticleLineWeight, bool extMask, Color extMaskColor)
        {
            m_aspect = camera.getGateAspect();
            m_reticleColor = reticleColor;
            m_reticleLineWeight = reticleLineWeight;
            mb_drawExtMask = extMask;
            m_extMaskColor = extMaskColor;
        }
        /// <summary>
        /// An aspect of zero or less falls back to 2.35. A null matte colour becomes the same
        /// half-transparent grey used as the field default.
        /// </summary>
        public Reticle(float aspect, Color reticleColor,
                               int reticleLineWeight = 1, bool extMask = true,
                               Color? extMaskColor = null)
        {
            if (aspect > 0)
            {
                m_aspect = aspect;
            }
            else
            {
                m_aspect = 2.35f; // sensible default ratio if none provided
            }
            m_reticleColor = reticleColor;
            m_reticleLineWeight = reticleLineWeight;
            mb_drawExtMask = extMask;
            m_extMaskColor = extMaskColor ?? Color.FromArgb(128, 128, 128, 128);
        }

        /// <summary>
        /// A call with just an aspect and a colour binds to this overload rather than the one
        /// above, because C# prefers the candidate with no omitted optional parameters. The result
        /// therefore has its matte off.
        /// </summary>
        public Reticle(float aspect, Color ReticleColor)
        {
            if (aspect > 0)
            {
                m_aspect = aspect;
            }
            else
            {
                m_aspect = 2.35f; // sensible default ratio if none provided
            }
            m_reticleColor = ReticleColor;
            m_reticleLineWeight = 1;
            mb_drawExtMask = false;
            m_extMaskColor = Color.FromArgb(128, 128, 128, 128);
        }

        /// <summary>
        /// Reticles are ordered only by aspect, narrow before wide, and equal aspects compare as 0.
        /// </summary>
        public int CompareTo(Reticle other)
        {
            int ret = 0;
            if (m_aspect > other.m_aspect)
            {
                ret = 1;
            }
            else if (m_aspect == other.m_aspect)
            {
                ret = 0;
            }
            else
            {
                ret = -1;
            }
            return ret;
        }

        /// <summary>
        /// A value of zero or below is rejected, returning false and keeping the old aspect. The
        /// rectangles are not updated here.
        /// </summary>
        public bool SetAspect(float aspect)
        {
            bool ret = false;
            if (aspect > 0)
            {
                m_aspect = aspect;
                ret = true;
            }
            return ret;
        }

        public float GetAspect()
        {
            return m_aspect;
        }

        public bool SetReticleColor(Color ReticleColor)
        {
            m_reticleColor = ReticleColor;
            return true;
        }

        /// <summary>
        /// The System.Drawing colour is converted through its packed ARGB value, alpha included.
        /// </summary>
        public bool SetReticleColor(System.Drawing.Color ReticleColor)
        {
            m_reticleColor = Color.FromArgb(ReticleColor.ToArgb());
            return true;
        }

        public Color GetReticleEtoColor()
        {
            return m_reticleColor;
        }

        public System.Drawing.Color GetReticleSystemColor()
        {
            return System.Drawing.Color.FromArgb(m_reticleColor.ToArgb());
        }

        /// <summary>
        /// A non-positive weight is still stored, as 0, and false is returned. For example, -3
        /// stores 0 and returns false.
        /// </summary>
        public bool SetReticleLineWeight(int lineWeight)
        {
            bool ret = true;
            if (lineWeight <= 0)
            {
                ret = false;
                lineWeight = 0;
            }

            m_reticleLineWeight = lineWeight;
            return ret;
        }

        public int GetReticleLineWeight()
        {
            return m_reticleLineWeight;
        }

        public void SetExtMaskDraw(bool ExtMask)
        {
            mb_drawExtMask = ExtMask;
        }

        public bool GetExtMaskDraw()
        {
            return mb_drawExtMask;
        }

        public bool SetExtMaskColor(Color ExtMaskColor)
        {
            m_extMaskColor = ExtMaskColor;
            return true;
        }

        public Color GetExtMaskEtoColor()
        {
            return m_extMaskColor;
        }

        public System.Drawing.Color GetExtMaskSystemColor()
        {
            return System.Drawing.Color.FromArgb(m_extMaskColor.ToArgb());
        }

        /// <summary>
        /// The aspect is re-derived from the rectangle, so 1920 by 800 gives 2.4. Empty or
        /// zero-height rectangles are rejected with nothing changed.
        /// </summary>
        public bool SetReticleRectPos(Eto.Drawing.Rectangle ReticleRect)
        {
            bool ret = false;
            if (!ReticleRect.IsEmpty && ReticleRect.Height != 0)
            {
                m_MainReticle = EtoToSystemRect(ReticleRect);
                m_aspect = (float)m_MainReticle.Width / m_MainReticle.Height;
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// The viewport argument is not used. The order is main, left, right, top, bottom.
        /// </summary>
        public List<System.Drawing.Rectangle> GetReticleRects(WatchedViewport curViewport)
        {
            return new List<System.Drawing.Rectangle>() { m_MainReticle, m_LeftMask, m_RightMask, m_TopMask, m_BottomMask };
        }
        // this makes the new rectangle based off the viewport container
        public void UpdateReticleRects(WatchedViewport curViewport)
        {
            // Nothing is updated without a viewport or with an empty reticle list, so the previous
            // rectangles stay.
            if (curViewport == null || curViewport.m_reticleList.Count == 0)
            {
                return;
            }

            // this is done tp prevent divide by zero
            if (m_aspect <= 0)
            {
                m_aspect = 1;
            }

            System.Drawing.Rectangle containerRect = curViewport.GetViewport().Bounds;

            // The gate takes the viewport's gate pixel rectangle as it is, and its masks cover the
            // whole viewport bounds.
            if (mb_IsCameraGate)
            {
                m_MainReticle = curViewport.GetGatePixelRect();
                m_centerPoint.X = m_MainReticle.X + m_MainReticle.Width / 2.0;
                m_centerPoint.Y = m_MainReticle.Y + m_MainReticle.Height / 2.0;

                UpdateMasksAndSafeFrame(containerRect);
                return;
            }

            // gate reticle is list[0]
            m_gateReticle = curViewport.m_reticleList[0];
            System.Drawing.Rectangle gateRect = m_gateReticle.GetRectangle();
            m_gateAspect = m_gateReticle.GetAspect();

            // A zero-sized gate returns before any assignment, leaving last time's rectangles in
            // place.
            if (gateRect.Width <= 0 || gateRect.Height <= 0)
            {
                return; // nothing to draw safely
            }

            // mask-render area: gate if enabled, otherwise full viewport
            System.Drawing.Rectangle maskArea = curViewport.GetGateEnabled()
                ? gateRect
                : containerRect;

            // non-gate reticle is fitted inside the gate
            m_centerPoint.X = gateRect.X + gateRect.Width / 2.0;
            m_centerPoint.Y = gateRect.Y + gateRect.Height / 2.0;

            // A gate narrower than the reticle keeps the gate width. For example, a 1600 by 900
            // gate with aspect 2.39 gives a height of (int)(1600 / 2.39) = 669, centred
            // vertically. Otherwise the gate height is kept, so aspect 1.33 gives a width of 1197,
            // centred horizontally.
            if ((float)gateRect.Width / gateRect.Height <= m_aspect)
            {
                m_MainReticle.X = gateRect.X;
                m_MainReticle.Width = gateRect.Width;
                m_MainReticle.Height = (int)(gateRect.Width / m_aspect);
                m_MainReticle.Y = (int)(m_centerPoint.Y - m_MainReticle.Height / 2.0);
            }
            else
            {
                m_MainReticle.Y = gateRect.Y;
                m_MainReticle.Height = gateRect.Height;
                m_MainReticle.Width = (int)(gateRect.Height * m_aspect);
                m_MainReticle.X = (int)(m_centerPoint.X - m_MainReticle.Width / 2.0);
            }

            UpdateMasksAndSafeFrame(maskArea);
        }

        // Re-pin the reticle's top edge inside the gate (clamped so it can't leave the gate), then re-measure the masks.
        // Used after switching aspects, which can change the height the reticle needs.
        public void AlignTop(int top, System.Drawing.Rectangle gateRect, System.Drawing.Rectangle maskArea)
        {
            if (mb_IsCameraGate)
            {
                return; // the gate reticle always spans the whole gate
            }
            // For example, with a gate spanning 100 to 1000 and a reticle height of 669, the
            // largest allowed top is 331, so a requested top of 500 becomes 331.
            int maxTop = gateRect.Bottom - m_MainReticle.Height;
            m_MainReticle.Y = Math.Max(gateRect.Top, Math.Min(top, maxTop));
            m_centerPoint.Y = m_MainReticle.Y + m_MainReticle.Height / 2.0;
            UpdateMasksAndSafeFrame(maskArea);
        }

        /// <summary>
        /// The left and right strips span the container's full height, and the top and bottom
        /// strips its full width, so the corners overlap. For example, with a 1600 by 900 container
        /// and a main rectangle at Y=115 with height 669, the top strip is 115 high and the bottom
        /// strip starts at 784 with height 116. A reticle that pokes outside gets a zero-size strip
        /// on that side.
        /// </summary>
        private void UpdateMasksAndSafeFrame(System.Drawing.Rectangle container)
        {
            int left = m_MainReticle.Left - container.Left;
            int right = container.Right - m_MainReticle.Right;
            int bottom = container.Bottom - m_MainReticle.Bottom;
            int top = m_MainReticle.Top - container.Top;

            m_LeftMask = new System.Drawing.Rectangle(
                container.X, container.Y,
                Math.Max(0, left),
                container.Height);

            m_RightMask = new System.Drawing.Rectangle(
                m_MainReticle.Right, container.Y,
                Math.Max(0, right),
                container.Height);

            m_TopMask = new System.Drawing.Rectangle(
                container.X, container.Y,
                container.Width,
                Math.Max(0, top));

            m_BottomMask = new System.Drawing.Rectangle(
                container.Left, m_MainReticle.Bottom,
                container.Width,
                Math.Max(0, bottom));

            // The safe frame goes last, so it follows the main rectangle just computed.
            UpdateSafeFrame();
        }

        /// <summary>
        /// Returns the same value as GetRectangle.
        /// </summary>
        public System.Drawing.Rectangle GetReticleRect()
        {
            return m_MainReticle;
        }

        // Capture this reticle's adjustable properties (used when re-arranging the viewport so they survive).
        public ReticleSettings ToSettings()
        {
            // Colours are stored as packed ARGB integers and the thirds style as the enum's
            // integer value, which ApplySettings reverses.
            return new ReticleSettings
            {
                Aspect = m_aspect,
                Color = m_reticleColor.ToArgb(),
                LineWeight = m_reticleLineWeight,
                Matte = mb_drawExtMask,
                MatteColor = m_extMaskColor.ToArgb(),
                Visible = mb_visible,
                SafeFrameCoverage = m_safeFrameCoverage,
                CenterMark = mb_centerMark,
                ThirdsMarkers = (int)m_thirds,
                ShowAspectLabel = mb_showAspectLabel
            };
        }

        // Apply previously-captured settings. The gate reticle keeps its own aspect.
        public void ApplySettings(ReticleSettings settings)
        {
            if (settings == null)
            {
                return;
            }
            // A stored aspect of zero or below is ignored, as is any aspect for the gate.
            if (!mb_IsCameraGate && settings.Aspect > 0)
            {
                m_aspect = settings.Aspect;
            }
            m_reticleColor = Color.FromArgb(settings.Color);
            // Weights are floored at zero, so a stored -2 becomes 0.
            m_reticleLineWeight = Math.Max(0, settings.LineWeight);
            mb_drawExtMask = settings.Matte;
            m_extMaskColor = Color.FromArgb(settings.MatteColor);
            mb_visible = settings.Visible;
            // This clamps like SetSafeFrameCoverage but does not call UpdateSafeFrame, so the
            // safe-frame rectangle changes only at the next mask update.
            m_safeFrameCoverage = Math.Max(50, Math.Min(100, settings.SafeFrameCoverage));
            mb_centerMark = settings.CenterMark;
            // Settings that just have the Thirds bool fall back to dots when on.
            m_thirds = Enum.IsDefined(typeof(ThirdsMarkers), settings.ThirdsMarkers) ? (ThirdsMarkers)settings.ThirdsMarkers : ThirdsMarkers.Off;
            if (m_thirds == ThirdsMarkers.Off && settings.Thirds)
            {
                m_thirds = ThirdsMarkers.Dots;
            }
            mb_showAspectLabel = settings.ShowAspectLabel;
        }

        /// <summary>
        /// Camera_ToggleReticle flips this for non-gate reticles.
        /// </summary>
        public bool GetVisible() => mb_visible;
        public void SetVisible(bool visible) => mb_visible = visible;

        public int GetTop()
        {
            return m_MainReticle.Top;
        }

        public int GetBottom()
        {
            return m_MainReticle.Bottom;
        }

        public int GetLeft()
        {
            return m_MainReticle.Left;
        }

        public int GetRight()
        {
            return m_MainReticle.Right;
        }

        /// <summary>
        /// Only the rectangle's width changes. The aspect, masks and safe frame are not recomputed,
        /// and non-positive widths are refused with false. SetHeight behaves the same way for the
        /// height.
        /// </summary>
        public bool SetWidth(int width)
        {
            bool ret = false;
            if (width > 0)
            {
                ret = true;
                m_MainReticle.Width = width;
            }
            return ret;
        }

        public int GetWidth()
        {
            return m_MainReticle.Width;
        }

        public bool SetHeight(int height)
        {
            bool ret = false;
            if (height > 0)
            {
                m_MainReticle.Height = height;
                ret = true;
            }
            return ret;
        }

        public int GetHeight()
        {
            return m_MainReticle.Height;
        }

        public System.Drawing.Rectangle GetRectangle()
        {
            return m_MainReticle;
        }

        /// <summary>
        /// Converts field by field between the Eto and System.Drawing rectangle types.
        /// SetReticleRectPos uses this one.
        /// </summary>
        public System.Drawing.Rectangle EtoToSystemRect(Eto.Drawing.Rectangle rect)
        {
            return new System.Drawing.Rectangle(rect.X, rect.Y, rect.Width, rect.Height);
        }
        public Eto.Drawing.Rectangle SystemToEtoRect(System.Drawing.Rectangle rect)
        {
            return new Eto.Drawing.Rectangle(rect.X, rect.Y, rect.Width, rect.Height);
        }
    }

    /// <summary>
    /// The base default constructor runs first and leaves the aspect at -1. The gate's rectangle
    /// comes from the viewport's gate pixel rectangle, so that aspect never sizes it.
    /// </summary>
    public class GateReticle : Reticle
    {
        public GateReticle()
        {
            mb_drawExtMask = true;
            m_reticleColor = Colors.AntiqueWhite;
            m_reticleLineWeight = 3;
            m_extMaskColor = Colors.Black;
            mb_IsCameraGate = true;
        }
    }
}
