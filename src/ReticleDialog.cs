/*
 * Implements a Rhino dockable panel, built with Eto, for setting up the camera and reticles of one
 * watched perspective viewport. The constructor builds four layouts once. RefreshPanel then shows
 * one of them, chosen from the active page and the result of WatchedViewports.CheckViewport: the
 * camera manager, the watched editor, a prompt to start watching, or a message for viewports that
 * cannot be watched. Camera, lens and lock controls in the watched editor are kept in fields and
 * updated in place while m_updatingControls is set, so their change handlers ignore those writes.
 * The reticle table is rebuilt only when a snapshot of the viewport, its reticles, the solo
 * reticle and their visibility changes, or when a caller forces it. Row controls write straight to
 * Reticle and WatchedViewport, then call Redraw or Refit, and ask for a deferred rebuild when the
 * table itself must change.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;



namespace CameraTools
{

	////////////////////////////////  PANEL DIALOG  ////////////////////////////////

	[System.Runtime.InteropServices.Guid("770DFE4F-E751-4B1D-8CEE-463FE74CA7B9")]
	public class ReticleDialog : Panel, IPanel
	{
		/// <summary>
		/// Returns the GUID from the Guid attribute on this class, so the panel ID stays fixed
		/// across sessions.
		/// </summary>
		public static Guid PanelID
		{ get { return typeof(ReticleDialog).GUID; } }
		private readonly string mStr_stopWatching = LOC.STR("Stop Watching");
		private readonly string mStr_camera = LOC.STR("Camera");
		private readonly string mStr_cameraTooltip = LOC.STR("Camera Manager: add, import or delete cameras");
		private readonly string mStr_current = LOC.STR("current:");
		private readonly string mStr_cameraPulldownTooltip = LOC.STR("Camera used by this viewport");
		private readonly string mStr_lens = LOC.STR("Lens:");
		private readonly string mStr_lensTooltip = LOC.STR("Lens length in mm, defined by the camera's gate width");
		private readonly string mStr_anamorphic = LOC.STR("Anamorphic");
		private readonly string mStr_squeezeTooltip = LOC.STR("Anamorphic squeeze (gate width is multiplied by this)");
		private readonly string mStr_reticles = LOC.STR("Reticles");
		private readonly string mStr_reticleAspectHeader = LOC.STR("Reticle Aspect:");
		private readonly string mStr_colorWeightHeader = LOC.STR("Reticle Color / Weight:");
		private readonly string mStr_safeFrameHeader = LOC.STR("Safe Frame:");
		private readonly string mStr_matte = LOC.STR("Matte");
		private readonly string mStr_delete = LOC.STR("Delete");
		private readonly string mStr_cameraGate = LOC.STR("Camera Gate");
		private readonly string mStr_commonHeadroom = LOC.STR("Common Headroom");
		private readonly string mStr_commonHeadroomTooltip = LOC.STR("All reticles share the top line of the tallest visible reticle");
		private readonly string mStr_showHide = LOC.STR("Show / hide this reticle");
		private readonly string mStr_editAspect = LOC.STR("Change this reticle's aspect");
		private readonly string mStr_reticleColor = LOC.STR("Reticle Color");
		private readonly string mStr_weightDown = LOC.STR("Decrease Line Weight");
		private readonly string mStr_weightUp = LOC.STR("Increase Line Weight");
		private readonly string mStr_safeFrameTooltip = LOC.STR("Safe frame coverage, as a percent of the reticle height. The sides are inset by the same distance as the top and bottom.");
		private readonly string mStr_safeOff = LOC.STR("Safe Frame Off (100%)");
		private readonly string mStr_cameraGateHeader = LOC.STR("Camera Gate:");
		private readonly string mStr_reticlesHeader = LOC.STR("Reticles:");
		private readonly string mStr_gateToggleTooltip = LOC.STR("Use the camera gate. Off: the gate isn't drawn and the reticles fill the viewport.");
		private readonly string mStr_lineWeightTooltip = LOC.STR("Line weight in pixels (0 = no line)");
		private readonly string mStr_centerMarkTooltip = LOC.STR("Center mark (a small cross in the reticle color)");
		private readonly string mStr_thirdsTooltip = LOC.STR("Thirds markers: click to go from off, to dots, to lines");
		private readonly string mStr_aspectLabelTooltip = LOC.STR("Show this reticle's aspect inside its bottom-left corner");
		private readonly string mStr_viewportText = LOC.STR("Viewport Text…");
		private readonly string mStr_viewportTextTooltip = LOC.STR("Choose which text is drawn in the viewport, where, and its color and size");
		private readonly string mStr_safeAction = LOC.STR("Action Safe (93%)");
		private readonly string mStr_safeTitle = LOC.STR("Title Safe (90%)");
		/// <summary>
		/// Format string for the custom safe-frame item: "0.#" shows at most one decimal, so 92.5
		/// becomes "Custom (92.5%)" and 95.0 becomes "Custom (95%)".
		/// </summary>
		private readonly string mStr_safeCustomValue = LOC.STR("Custom ({0:0.#}%)");
		private readonly string mStr_safeEnterCustom = LOC.STR("Custom…");
		private readonly string mStr_safeCustomTitle = LOC.STR("Custom Safe Frame");
		private readonly string mStr_safeCustomMessage = LOC.STR("Safe frame coverage, percent of the reticle height (50 to 100)");
		private readonly string mStr_matteTooltip = LOC.STR("Draw the matte outside this reticle");
		private readonly string mStr_matteColor = LOC.STR("Matte Color (can be transparent)");
		private readonly string mStr_deleteReticle = LOC.STR("Delete Reticle");
		private readonly string mStr_addReticle = LOC.STR("Add Reticle");
		private readonly string mStr_editAspectTitle = LOC.STR("Reticle Aspect");
		private readonly string mStr_editAspectMessage = LOC.STR("Aspect of this reticle (e.g. 2.39 or 16:9)");
		private readonly string mStr_badAspect = LOC.STR("Enter an aspect such as 2.39, or a ratio such as 16:9");
		private readonly string mStr_soloTooltip = LOC.STR("Click to solo: show only this one and resize the viewport to its aspect. Click again (or resize the viewport) to end solo.");
		private readonly string mStr_lock = LOC.STR("Lock:");
		private readonly string mStr_helpTooltip = LOC.STR("Help for the Camera Tools panel");
		private readonly string mStr_lockHeight = LOC.STR("Height");
		private readonly string mStr_lockLevel = LOC.STR("Level");
		private readonly string mStr_lockHeightTooltip = LOC.STR("Keep the camera at its current height above the CPlane while you navigate.\nZooming in pushes the target ahead instead of running into it (distance set with Camera_Lock).");
		private readonly string mStr_lockLevelTooltip = LOC.STR("Keep the camera level (no roll, looking horizontally) while you navigate.\nZooming in pushes the target ahead instead of running into it (distance set with Camera_Lock).");
		private readonly string mStr_levelTooltip = LOC.STR("Level the camera: no roll, target at camera height (runs Camera_Level)");
		private readonly string mStr_setHeight = LOC.STR("Set…");
		private readonly string mStr_setHeightTooltip = LOC.STR("Set the camera height (runs Camera_Height)");
		private readonly string mStr_smartTargetTooltip = LOC.STR("Click: aim the camera at a point (Camera_SmartTarget)\nRight-click: move the target into the plane through a point (Camera_SmartTargetPlane)");
		private readonly string mStr_watchCurrentViewport = LOC.STR("Watch Current Viewport");
		private readonly string mStr_unableToWatchViewport = LOC.STR("Camera Tools can only be applied to Perspective Viewports");
		private readonly string mStr_cameraPage = LOC.STR("Camera Manager");

		public string Title { get; }

		/// <summary>
		/// Starts on the reticle page. The Camera button switches to CameraManager, and the back
		/// callback given to CameraManagerView switches back.
		/// </summary>
		private PageType m_ActivePage = PageType.ReticleManager;
		/// <summary>
		/// Index i of this array matches drop-down item i in MakeSafeFrameGroup (off, action safe,
		/// title safe). Changing the order breaks the mapping between selection and coverage.
		/// </summary>
		private static readonly double[] s_safeFramePresets = { 100.0, 93.0, 90.0 };

		private readonly uint m_document_sn;
		/// <summary>
		/// Last result of WatchedViewports.CheckViewport. When it is 0 or more it is an index into
		/// WatchedViewports.watchList. The values -1 and -2 are tested for in RefreshPanel and
		/// OnWatchViewport.
		/// </summary>
		private int m_viewPosition;
		private Eto.Forms.DynamicLayout? mLayout_WatchedViewport;
		/// <summary>
		/// The scroller that wraps mLayout_WatchedViewport. RefreshPanel shows this wrapper, not
		/// the layout directly.
		/// </summary>
		private Eto.Forms.Scrollable? m_watchedScroll;
		private Eto.Forms.DynamicLayout? mLayout_UnwatchedViewport;
		private Eto.Forms.DynamicLayout? mLayout_ParallelViewport;
		private CameraManagerView? mLayout_CameraManager;

		// Watched-layout controls, kept around to update in place:
		private Eto.Forms.DropDown? m_cameraDropDown;
		private Eto.Forms.NumericStepper? m_lensStepper;
		private Eto.Forms.CheckBox? m_anamorphicCheck;
		private Eto.Forms.NumericStepper? m_squeezeStepper;
		private Eto.Forms.CheckBox? m_lockHeightCheck;
		private Eto.Forms.CheckBox? m_lockLevelCheck;
		private Eto.Forms.Panel? m_reticleTableHost;
		/// <summary>
		/// Runs parallel to m_cameraDropDown.Items: the text at index i names the Camera at index
		/// i. The two lists are cleared and filled together.
		/// </summary>
		private readonly List<Camera> m_cameraDropDownItems = new List<Camera>();
		/// <summary>
		/// True only while UpdateWatchedControls writes control values. Every On* change handler
		/// returns early while it is set, so programmatic updates are not written back to the
		/// viewport.
		/// </summary>
		private bool m_updatingControls;

		// The table is rebuilt when the viewport or the set of reticles changes:
		private Guid m_shownViewportId = Guid.Empty;
		/// <summary>
		/// Snapshot of what the current reticle table shows. RebuildReticleTable compares against
		/// it to skip needless rebuilds.
		/// </summary>
		private readonly List<Reticle> m_shownReticles = new List<Reticle>();
		private Reticle? m_shownSolo;
    /// <summary>
    /// One character per reticle in list order, '1' for visible and '0' for hidden. For example,
    /// "101" means the second reticle is hidden.
    /// </summary>
    private string m_shownVisibility = "";

		// Icons (null when the .ico resources didn't load):
		private readonly Icon? m_cameraIcon;
		private readonly Icon? m_reticlesIcon;
		private readonly Icon? m_addReticleIcon;
		private readonly Icon? m_removeReticleIcon;
		private readonly Icon? m_weightUpIcon;
		private readonly Icon? m_weightDownIcon;
		private readonly Icon? m_reticleShownIcon;
		private readonly Icon? m_reticleHiddenIcon;
		private readonly Icon? m_watchViewportIcon;
		private readonly Icon? m_smartTargetIcon;
		private readonly Icon? m_cameraHeightIcon;
		private readonly Icon? m_levelCameraIcon;
		private readonly Icon? m_soloIcon;

		// The new-reticle dialog re-opens with the values that were used last:
		internal static double s_lastNewAspect = 2.4;
		internal static int s_lastNewWeight = 1;

		// Reticle-table column widths, so the rows line up:
		private const int ColBulb = 26;
		/// <summary>
		/// ColThumb is also the pixel width of the bitmap drawn by MakeThumbnail, so the thumbnail
		/// always fills its column.
		/// </summary>
		private const int ColThumb = 40;
		private const int ColAspect = 76;
		private const int ColSwatch = 28;
		private const int ColWeight = 30;
		private const int ColMatte = 66;
		private const int ColSafe = 165;

		/// <summary>
		/// Icons are loaded before the Build methods run, because those methods read the icon
		/// fields to size images and choose fallbacks. RefreshPanel runs last, after every layout
		/// exists.
		/// </summary>
		public ReticleDialog(uint documentSerialNumber)
		{
			m_document_sn = documentSerialNumber;

			m_cameraIcon = PanelIcons.Load("CameraTools.ico");
			m_reticlesIcon = PanelIcons.Load("Reticles.ico");
			m_addReticleIcon = PanelIcons.Load("AddReticle.ico");
			m_removeReticleIcon = PanelIcons.Load("RemoveReticle.ico");
			m_weightUpIcon = PanelIcons.Load("UpArrow.ico");
			m_weightDownIcon = PanelIcons.Load("DownArrow.ico");
			m_reticleShownIcon = PanelIcons.Load("ReticleShown.ico");
			m_reticleHiddenIcon = PanelIcons.Load("ReticleHidden.ico");
			m_watchViewportIcon = PanelIcons.Load("WatchViewport.ico");
			m_smartTargetIcon = PanelIcons.Load("SmartTarget.ico");
			m_cameraHeightIcon = PanelIcons.Load("CameraHeight.ico");
			m_levelCameraIcon = PanelIcons.Load("LevelCamera.ico");
			m_soloIcon = PanelIcons.Load("Solo.ico");

			BuildWatchedLayout();
			BuildUnwatchedLayout();
			BuildParallelLayout();
			BuildCameraManagerLayout();
			RefreshPanel();
		}

		/// <summary>
		/// Creates the watched-viewport controls and stores the stateful ones in fields so
		/// UpdateWatchedControls can reach them. Each change event is routed to an On* handler.
		/// m_reticleTableHost starts empty and is filled by RebuildReticleTable.
		/// </summary>
		private void BuildWatchedLayout()
		{
			Button stopWatchButton = new Button();
			stopWatchButton.Text = mStr_stopWatching;
			stopWatchButton.Click += (sender, e) => OnUnwatchViewport();

			Button cameraButton = new Button();
			cameraButton.Text = mStr_camera;
			cameraButton.Image = PanelIcons.Sized(m_cameraIcon, 24);
			cameraButton.ImagePosition = ButtonImagePosition.Left;
			cameraButton.ToolTip = mStr_cameraTooltip;
			cameraButton.Click += (sender, e) =>
			{
				m_ActivePage = PageType.CameraManager;
				RefreshPanel();
			};

			m_cameraDropDown = new DropDown { ToolTip = mStr_cameraPulldownTooltip };
			m_cameraDropDown.SelectedIndexChanged += (sender, e) => OnCameraSelected();

			// Lens length in mm, with one decimal, limited to 1 through 2000.
			m_lensStepper = new NumericStepper { DecimalPlaces = 1, Increment = 1, MinValue = 1, MaxValue = 2000, Width = 80, ToolTip = mStr_lensTooltip };
			m_lensStepper.ValueChanged += (sender, e) => OnLensChanged();

			m_anamorphicCheck = new CheckBox { Text = mStr_anamorphic };
			m_anamorphicCheck.CheckedChanged += (sender, e) => OnAnamorphicChanged();

			// Squeeze runs from 1 to 4 in steps of 0.05 and starts at 2. Its Enabled state follows
			// the anamorphic check box, both here in UpdateWatchedControls and in
			// OnAnamorphicChanged.
			m_squeezeStepper = new NumericStepper { DecimalPlaces = 2, Increment = 0.05, MinValue = 1, MaxValue = 4, Value = 2, Width = 70, ToolTip = mStr_squeezeTooltip };
			m_squeezeStepper.ValueChanged += (sender, e) => OnSqueezeChanged();

			StackLayout reticlesHeader = new StackLayout { Orientation = Orientation.Horizontal, VerticalContentAlignment = VerticalAlignment.Center, Spacing = 6 };
			if (m_reticlesIcon != null)
				reticlesHeader.Items.Add(new ImageView { Image = PanelIcons.Sized(m_reticlesIcon, 32) });
			reticlesHeader.Items.Add(new Label { Text = mStr_reticles, Font = SystemFonts.Bold(12) });

			m_reticleTableHost = new Panel();

			Button newReticleButton = new Button();
			newReticleButton.Text = mStr_addReticle;
			newReticleButton.Image = PanelIcons.Sized(m_addReticleIcon, 24);
			newReticleButton.ImagePosition = ButtonImagePosition.Left;
			newReticleButton.Click += (sender, e) => OnNewReticle();

			Button heightButton = MakeHeightButton();
			Button viewportTextButton = new Button();
			viewportTextButton.Text = mStr_viewportText;
			viewportTextButton.ToolTip = mStr_viewportTextTooltip;
			viewportTextButton.Click += (sender, e) => OnViewportText();
			Button smartTargetButton = MakeSmartTargetButton();
			Button levelButton = MakeLevelButton();

			m_lockHeightCheck = new CheckBox { Text = mStr_lockHeight, ToolTip = mStr_lockHeightTooltip };
			m_lockHeightCheck.CheckedChanged += (sender, e) => OnLockChanged();
			m_lockLevelCheck = new CheckBox { Text = mStr_lockLevel, ToolTip = mStr_lockLevelTooltip };
			m_lockLevelCheck.CheckedChanged += (sender, e) => OnLockChanged();

			DynamicLayout dynamicLayout = new DynamicLayout
			{
				DefaultSpacing = new Size(5, 5),
				Padding = new Padding(10)
			};

			AddRowWithHelp(dynamicLayout, stopWatchButton);
			// The trailing null adds an empty stretching cell, which keeps the button, label and
			// drop-down packed to the left.
			dynamicLayout.AddSeparateRow(cameraButton, new Label { Text = mStr_current, VerticalAlignment = VerticalAlignment.Center }, m_cameraDropDown, null);
			dynamicLayout.AddRow(MakeDivider());

			dynamicLayout.AddRow(new Label { Text = mStr_lens });
			dynamicLayout.AddSeparateRow(m_lensStepper, m_anamorphicCheck, m_squeezeStepper, null);

			// A label holding a single space serves as a vertical gap before the reticle section.
			dynamicLayout.AddRow(new Label { Text = " " });

			dynamicLayout.AddRow(reticlesHeader);
			dynamicLayout.AddRow(MakeDivider());
			dynamicLayout.AddRow(m_reticleTableHost);
			dynamicLayout.AddSeparateRow(newReticleButton, null);

			// An empty stretching row here pushes the camera buttons and lock rows below it to the
			// bottom of the panel.
			dynamicLayout.Add(null);

			dynamicLayout.AddRow(MakeDivider());
			dynamicLayout.AddSeparateRow(heightButton, smartTargetButton, levelButton, null, viewportTextButton);
			dynamicLayout.AddSeparateRow(new Label { Text = mStr_lock, VerticalAlignment = VerticalAlignment.Center }, m_lockHeightCheck, m_lockLevelCheck, null);
			mLayout_WatchedViewport = dynamicLayout;
			// The scroller expands its content in both directions. The layout therefore fills the
			// panel when there is room and scrolls when the reticle table is taller than the
			// panel.
			m_watchedScroll = new Scrollable
			{
				Content = dynamicLayout,
				Border = BorderType.None,
				ExpandContentWidth = true,
				ExpandContentHeight = true
			};
		}

		/// <summary>
		/// The layout shown while the current viewport is not being watched. It offers the watch
		/// button and the same height, smart-target and level buttons as the watched layout, each
		/// created as a new instance.
		/// </summary>
		private void BuildUnwatchedLayout()
		{
			Button watchButton = PanelIcons.MakeButton(m_watchViewportIcon, mStr_watchCurrentViewport, 48);
			watchButton.ToolTip = mStr_watchCurrentViewport;
			watchButton.Click += (sender, e) => OnWatchViewport();

			Button heightButton = MakeHeightButton();
			Button smartTargetButton = MakeSmartTargetButton();
			Button levelButton = MakeLevelButton();

			DynamicLayout dynamicLayout = new DynamicLayout
			{
				DefaultSpacing = new Size(5, 5),
				Padding = new Padding(10),
			};

			AddRowWithHelp(dynamicLayout, MakeTopDivider(mStr_reticles));
			dynamicLayout.AddSeparateRow(watchButton, new Label { Text = mStr_watchCurrentViewport, VerticalAlignment = VerticalAlignment.Center }, null);
			dynamicLayout.Add(null);
			dynamicLayout.AddSeparateRow(heightButton, smartTargetButton, levelButton, null);
			mLayout_UnwatchedViewport = dynamicLayout;
		}

		/// <summary>
		/// The layout shown when the viewport position is neither -1 nor a valid watch index. It
		/// holds only the help row and a wrapped message.
		/// </summary>
		private void BuildParallelLayout()
		{
			DynamicLayout dynamicLayout = new DynamicLayout
			{
				DefaultSpacing = new Size(5, 5),
				Padding = new Padding(10),
			};

			AddRowWithHelp(dynamicLayout, MakeTopDivider(mStr_reticles));
			dynamicLayout.AddRow(new Label { Text = mStr_unableToWatchViewport, Wrap = WrapMode.Word });
			dynamicLayout.Add(null);
			mLayout_ParallelViewport = dynamicLayout;
		}

		private void BuildCameraManagerLayout()
		{
			// The view gets three callbacks: GetWatched to find the current viewport, a back
			// action that returns to the reticle page, and a forced rebuild of the reticle table.
			mLayout_CameraManager = new CameraManagerView(
				GetWatched,
				() => { m_ActivePage = PageType.ReticleManager; RefreshPanel(); },
				() => RebuildReticleTable(true));
		}

		// The watched viewport this panel shows, or null.
		private WatchedViewport GetWatched()
		{
			// A negative position or a stale index past the end of the list both yield null.
			// Callers therefore check for null rather than for the position.
			if (m_viewPosition >= 0 && m_viewPosition < WatchedViewports.watchList.Count)
				return WatchedViewports.watchList[m_viewPosition];
			return null;
		}

		/// <summary>
		/// Calls CheckViewport with NoAction on every refresh, so m_viewPosition follows whichever
		/// viewport is current. The camera manager page wins whatever the viewport state. Otherwise
		/// the watched editor appears only when a watched entry exists and its mask status is on.
		/// </summary>
		public void RefreshPanel()
		{
			m_viewPosition = WatchedViewports.CheckViewport(WatchedViewports.maskDrawStatus.NoAction);
			if (m_ActivePage == PageType.CameraManager)
			{
				mLayout_CameraManager.RefreshList();
				ShowLayout(mLayout_CameraManager);
				return;
			}

			WatchedViewport watched = GetWatched();
			if (watched != null && watched.GetMaskStatus())
			{
				UpdateWatchedControls(watched);
				RebuildReticleTable(false);
				ShowLayout(m_watchedScroll);
				return;
			}

			// A known viewport whose mask is off, or the -1 position, gets the prompt to watch.
			// Any other position gets the message for viewports that cannot be watched.
			if (m_viewPosition == -1 || watched != null)
			{
				ShowLayout(mLayout_UnwatchedViewport);
				return;
			}
			ShowLayout(mLayout_ParallelViewport);
		}

		/// <summary>
		/// Content is reassigned only when it differs, so repeated refreshes do not swap in the
		/// same control again. Invalidate runs every time.
		/// </summary>
		private void ShowLayout(Control layout)
		{
			if (Content != layout)
				Content = layout;
			Invalidate();
		}

		/// <summary>
		/// Brings the camera, lens, squeeze and lock controls in line with the viewport. Each
		/// control is written only when its value differs. The list shown is the camera library
		/// with the viewport's camera added in front if the library lacks it; for example, library
		/// [A, B] with current camera C gives [C, A, B] with index 0 selected.
		/// </summary>
		private void UpdateWatchedControls(WatchedViewport watched)
		{
			m_updatingControls = true;
			try
			{
				List<Camera> cameras = new List<Camera>(CameraLibrary.Cameras);
				Camera current = watched.GetCamera();
				if (current != null && !cameras.Contains(current))
					cameras.Insert(0, current);

				// Rebuilds the drop-down items only when the count differs or any entry is a
				// different object, so an unchanged list keeps its items and selection.
				bool changed = cameras.Count != m_cameraDropDownItems.Count;
				for (int i = 0; !changed && i < cameras.Count; i++)
					changed = !ReferenceEquals(cameras[i], m_cameraDropDownItems[i]);

				if (changed)
				{
					m_cameraDropDown.Items.Clear();
					m_cameraDropDownItems.Clear();
					foreach (Camera camera in cameras)
					{
						m_cameraDropDown.Items.Add(camera.GetCameraManufactAndName());
						m_cameraDropDownItems.Add(camera);
					}
				}

				// IndexOf returns -1 when the current camera is null, which clears the drop-down
				// selection.
				int index = m_cameraDropDownItems.IndexOf(current);
				if (m_cameraDropDown.SelectedIndex != index)
					m_cameraDropDown.SelectedIndex = index;

				double lens = watched.GetLensLength();
				// Uses a 1e-6 tolerance, so a stepper value that differs from the stored double
				// only by rounding is not rewritten.
				if (Math.Abs(m_lensStepper.Value - lens) > 1e-6)
					m_lensStepper.Value = lens;

				bool anamorphic = watched.GetIsAnamorphic();
				if (m_anamorphicCheck.Checked != anamorphic)
					m_anamorphicCheck.Checked = anamorphic;

				double squeeze = watched.GetAnamorphicSqueeze();
				if (Math.Abs(m_squeezeStepper.Value - squeeze) > 1e-6)
					m_squeezeStepper.Value = squeeze;
				m_squeezeStepper.Enabled = anamorphic;

				if (m_lockHeightCheck.Checked != watched.GetLockHeight())
					m_lockHeightCheck.Checked = watched.GetLockHeight();
				if (m_lockLevelCheck.Checked != watched.GetLockLevel())
					m_lockLevelCheck.Checked = watched.GetLockLevel();
			}
			finally
			{
				// Cleared in finally, so an exception from a getter cannot leave every change
				// handler muted for good.
				m_updatingControls = false;
			}
		}

		/// <summary>
		/// Forces a rebuild after the current event handler returns. Handlers of controls inside
		/// the table use this so the table is not replaced while one of its own controls is still
		/// handling an event.
		/// </summary>
		private void RebuildReticleTableLater()
		{
			Application.Instance.AsyncInvoke(() => RebuildReticleTable(true));
		}

		/// <summary>
		/// When force is false, rebuilding is skipped if the viewport ID, the reticle objects in
		/// order, the solo reticle and the visibility string all match the last build. Edits to
		/// aspect, color, camera or squeeze do not show in that check, so callers that make those
		/// edits pass true.
		/// </summary>
		private void RebuildReticleTable(bool force)
		{
			WatchedViewport watched = GetWatched();
			Guid viewportId = watched?.GetViewportID() ?? Guid.Empty;
			List<Reticle> reticles = new List<Reticle>();
			if (watched != null)
				reticles.AddRange(watched.m_reticleList);
			Reticle? solo = watched?.GetSoloReticle();

			StringBuilder visibility = new StringBuilder();
			foreach (Reticle reticle in reticles)
				visibility.Append(reticle.GetVisible() ? '1' : '0');

			if (!force && viewportId == m_shownViewportId && SameReticles(reticles, m_shownReticles)
				&& ReferenceEquals(solo, m_shownSolo) && visibility.ToString() == m_shownVisibility)
				return;

			// The snapshot is stored before the gate check. A later unforced call with the same
			// state therefore leaves an empty host unchanged.
			m_shownVisibility = visibility.ToString();
			m_shownViewportId = viewportId;
			m_shownSolo = solo;
			m_shownReticles.Clear();
			m_shownReticles.AddRange(reticles);

			// Without a watched viewport or a gate reticle the table is removed, because every row
			// draws its thumbnail relative to the gate.
			if (watched == null || watched.GetGateReticle() == null)
			{
				m_reticleTableHost.Content = null;
				return;
			}

			StackLayout table = new StackLayout { Orientation = Orientation.Vertical, HorizontalContentAlignment = HorizontalAlignment.Stretch, Spacing = 4 };
			table.Items.Add(new Label { Text = mStr_cameraGateHeader });
			table.Items.Add(MakeGateRow(watched));
			table.Items.Add(MakeDivider());

			// The gate reticle gets its own row above, so it is left out of the list of ordinary
			// rows.
			List<Reticle> otherReticles = new List<Reticle>();
			foreach (Reticle reticle in watched.m_reticleList)
			{
				if (!reticle.GetIsCameraGate())
					otherReticles.Add(reticle);
			}

			StackLayout header = new StackLayout { Orientation = Orientation.Horizontal, VerticalContentAlignment = VerticalAlignment.Center, Spacing = 10 };
			header.Items.Add(new Label { Text = mStr_reticlesHeader });
			// Common headroom concerns several reticles, so the check box appears only when two or
			// more non-gate reticles exist.
			if (otherReticles.Count > 1)
				header.Items.Add(MakeCommonHeadroomControl(watched));
			table.Items.Add(header);

			foreach (Reticle reticle in otherReticles)
				table.Items.Add(MakeReticleRow(watched, reticle));

			m_reticleTableHost.Content = table;
		}

		/// <summary>
		/// Compares by reference identity and order, not by value. The same reticles in a new order
		/// count as different.
		/// </summary>
		private static bool SameReticles(List<Reticle> first, List<Reticle> second)
		{
			if (first.Count != second.Count)
				return false;
			for (int i = 0; i < first.Count; i++)
			{
				if (!ReferenceEquals(first[i], second[i]))
					return false;
			}
			return true;
		}

		/// <summary>
		/// A null entry becomes a panel one pixel wide, so a row can hold an empty position without
		/// failing.
		/// </summary>
		private static StackLayout MakeRow(params Control[] controls)
		{
			StackLayout row = new StackLayout { Orientation = Orientation.Horizontal, VerticalContentAlignment = VerticalAlignment.Center, Spacing = 6 };
			foreach (Control control in controls)
				row.Items.Add(control ?? new Panel { Width = 1 });
			return row;
		}

		/// <summary>
		/// Gives the content a fixed width so rows line up under shared column widths. With no
		/// content it returns a blank placeholder of that width and 1 pixel high. The Width of the
		/// control passed in is changed.
		/// </summary>
		private static Control Slot(int width, Control? content = null)
		{
			if (content == null)
				return new Panel { Width = width, Height = 1 };
			content.Width = width;
			return content;
		}

		/// <summary>
		/// The gate's thumbnail passes the gate aspect as both container and reticle aspect, so the
		/// reticle outline fills the gate outline. Its bulb toggles whether the gate is enabled,
		/// and the row has a plain aspect label and no delete button.
		/// </summary>
		private Control MakeGateRow(WatchedViewport watched)
		{
			Reticle gate = watched.GetGateReticle();
			ImageView thumbnail = MakeSoloThumbnail(watched, gate, MakeThumbnail(gate.GetAspect(), gate.GetAspect(), gate.GetReticleEtoColor(), watched.GetGateEnabled(), SoloOverlay(watched, gate)));

			Button bulbButton = new Button { Image = MakeBulb(watched.GetGateEnabled()), ToolTip = mStr_gateToggleTooltip, MinimumSize = Size.Empty };
			bulbButton.Click += (sender, e) =>
			{
				// While any reticle is soloed, the first click only ends solo and leaves the gate
				// state unchanged.
				if (EndSoloFirst(watched))
					return;
				watched.SetGateEnabled(!watched.GetGateEnabled());
				bulbButton.Image = MakeBulb(watched.GetGateEnabled());
				// The overlay is null here because EndSoloFirst returned false, which means
				// nothing was soloed.
				thumbnail.Image = MakeThumbnail(gate.GetAspect(), gate.GetAspect(), gate.GetReticleEtoColor(), watched.GetGateEnabled(), null);
			};

			// Shows two decimals, so an aspect of 1.5 reads "(1.50 : 1)".
			Label aspectLabel = new Label { Text = string.Format("({0:0.00} : 1)", gate.GetAspect()), VerticalAlignment = VerticalAlignment.Center };

			// The matte group is not wrapped in a Slot. Its width comes from the ColMatte and
			// ColSwatch widths set on its two controls.
			return MakeRow(
				Slot(ColBulb, bulbButton),
				Slot(ColThumb, thumbnail),
				Slot(ColAspect, aspectLabel),
				Slot(ColSwatch, MakeColorButton(watched, gate)),
				Slot(ColWeight, MakeWeightBox(watched, gate)),
				Slot(ColSwatch, MakeCenterMarkButton(watched, gate)),
				Slot(ColSwatch, MakeThirdsButton(watched, gate)),
				Slot(ColSwatch, MakeAspectLabelButton(watched, gate)),
				MakeMatteGroup(watched, gate),
				Slot(ColSafe, MakeSafeFrameGroup(watched, gate)));
		}

		private Control MakeReticleRow(WatchedViewport watched, Reticle reticle)
		{
			// Read once when the row is built. Every thumbnail redraw in this row uses this gate
			// aspect until the table is rebuilt.
			float gateAspect = watched.GetGateReticle().GetAspect();
			ImageView thumbnail = MakeSoloThumbnail(watched, reticle, MakeThumbnail(reticle.GetAspect(), gateAspect, reticle.GetReticleEtoColor(), reticle.GetVisible(), SoloOverlay(watched, reticle)));

			Button bulbButton = new Button { Image = MakeBulb(reticle.GetVisible()), ToolTip = mStr_showHide, MinimumSize = Size.Empty };
			bulbButton.Click += (sender, e) =>
			{
				if (EndSoloFirst(watched))
					return;
				reticle.SetVisible(!reticle.GetVisible());
				bulbButton.Image = MakeBulb(reticle.GetVisible());
				thumbnail.Image = MakeThumbnail(reticle.GetAspect(), gateAspect, reticle.GetReticleEtoColor(), reticle.GetVisible(), null);
				// Showing or hiding a reticle calls Refit, while the gate toggle above does not.
				watched.Refit();
			};

			Button aspectButton = new Button { Text = string.Format("{0:0.00} : 1", reticle.GetAspect()), ToolTip = mStr_editAspect, MinimumSize = Size.Empty };
			aspectButton.Click += (sender, e) =>
			{
				// Rounded to two decimals so the edit box starts with the value the button shows.
				double aspect = Math.Round(reticle.GetAspect(), 2);
				if (AskForAspect(mStr_editAspectTitle, mStr_editAspectMessage, ref aspect))
				{
					// A new aspect changes the button text and the thumbnail, so the table is
					// rebuilt after the click is handled.
					reticle.SetAspect((float)aspect);
					watched.Refit();
					RebuildReticleTableLater();
				}
			};

			return MakeRow(
				Slot(ColBulb, bulbButton),
				Slot(ColThumb, thumbnail),
				Slot(ColAspect, aspectButton),
				Slot(ColSwatch, MakeColorButton(watched, reticle)),
				Slot(ColWeight, MakeWeightBox(watched, reticle)),
				Slot(ColSwatch, MakeCenterMarkButton(watched, reticle)),
				Slot(ColSwatch, MakeThirdsButton(watched, reticle)),
				Slot(ColSwatch, MakeAspectLabelButton(watched, reticle)),
				MakeMatteGroup(watched, reticle),
				Slot(ColSafe, MakeSafeFrameGroup(watched, reticle)),
				Slot(ColSwatch, MakeDeleteButton(watched, reticle)));
		}

		private Control MakeCommonHeadroomControl(WatchedViewport watched)
		{
			// Writes straight to the viewport on each change. An indeterminate state (null) counts
			// as false.
			CheckBox check = new CheckBox { Text = mStr_commonHeadroom, Checked = watched.GetIsCommonHeadroom(), ToolTip = mStr_commonHeadroomTooltip };
			check.CheckedChanged += (sender, e) => watched.SetCommonHeadroom(check.Checked ?? false);
			return check;
		}

		/// <summary>
		/// Updates its own swatch at once, then asks for a deferred rebuild so the row's thumbnail
		/// also picks up the new line color.
		/// </summary>
		private Control MakeColorButton(WatchedViewport watched, Reticle reticle)
		{
			Button colorButton = new Button { Image = MakeSwatch(reticle.GetReticleEtoColor(), 18), ToolTip = mStr_reticleColor, MinimumSize = Size.Empty };
			colorButton.Click += (sender, e) =>
			{
				System.Drawing.Color color = reticle.GetReticleSystemColor();
				if (Dialogs.ShowColorDialog(ref color))
				{
					reticle.SetReticleColor(color);
					colorButton.Image = MakeSwatch(reticle.GetReticleEtoColor(), 18);
					watched.Redraw();
					RebuildReticleTableLater();
				}
			};
			return colorButton;
		}

		private Control MakeWeightBox(WatchedViewport watched, Reticle reticle)
		{
			// Applies the weight on each keystroke, but only when the text is a whole number from
			// 0 to 50 that differs from the stored weight. Losing focus puts back the stored
			// value. For example, typing "7" then "75" applies 7, rejects 75, and shows 7 again
			// once focus leaves.
			TextBox box = new TextBox { Text = reticle.GetReticleLineWeight().ToString(), TextAlignment = TextAlignment.Center, ToolTip = mStr_lineWeightTooltip };
			box.TextChanged += (sender, e) =>
			{
				if (int.TryParse(box.Text, out int weight) && weight >= 0 && weight <= 50 && weight != reticle.GetReticleLineWeight())
				{
					reticle.SetReticleLineWeight(weight);
					watched.Redraw();
				}
			};
			box.LostFocus += (sender, e) => box.Text = reticle.GetReticleLineWeight().ToString();
			return box;
		}

		private Control MakeCenterMarkButton(WatchedViewport watched, Reticle reticle)
		{
			Button button = new Button { Image = MakeMarkIcon(MarkIcon.Center, reticle.GetCenterMark()), ToolTip = mStr_centerMarkTooltip, MinimumSize = Size.Empty };
			button.Click += (sender, e) =>
			{
				reticle.SetCenterMark(!reticle.GetCenterMark());
				button.Image = MakeMarkIcon(MarkIcon.Center, reticle.GetCenterMark());
				watched.Redraw();
			};
			return button;
		}

		/// <summary>
		/// CycleThirds returns the new state, and the icon is drawn from that value rather than
		/// read back a second time.
		/// </summary>
		private Control MakeThirdsButton(WatchedViewport watched, Reticle reticle)
		{
			Button button = new Button { Image = MakeThirdsIcon(reticle.GetThirds()), ToolTip = mStr_thirdsTooltip, MinimumSize = Size.Empty };
			button.Click += (sender, e) =>
			{
				button.Image = MakeThirdsIcon(reticle.CycleThirds());
				watched.Redraw();
			};
			return button;
		}

		private Control MakeAspectLabelButton(WatchedViewport watched, Reticle reticle)
		{
			Button button = new Button { Image = MakeMarkIcon(MarkIcon.AspectLabel, reticle.GetShowAspectLabel()), ToolTip = mStr_aspectLabelTooltip, MinimumSize = Size.Empty };
			button.Click += (sender, e) =>
			{
				reticle.SetShowAspectLabel(!reticle.GetShowAspectLabel());
				button.Image = MakeMarkIcon(MarkIcon.AspectLabel, reticle.GetShowAspectLabel());
				watched.Redraw();
			};
			return button;
		}

		/// <summary>
		/// The off state reuses the dots glyph drawn in silver, and MakeMarkIcon draws it that way.
		/// </summary>
		private static Bitmap MakeThirdsIcon(ThirdsMarkers thirds)
		{
			switch (thirds)
			{
				case ThirdsMarkers.Dots:
					return MakeMarkIcon(MarkIcon.Dots, true);
				case ThirdsMarkers.Lines:
					return MakeMarkIcon(MarkIcon.Lines, true);
				default:
					return MakeMarkIcon(MarkIcon.Dots, false);
			}
		}

		/// <summary>
		/// Draws an 18 by 18 icon: a frame rectangle, then the glyph for the given icon. Black
		/// means on and silver means off.
		/// </summary>
		private static Bitmap MakeMarkIcon(MarkIcon icon, bool on)
		{
			Bitmap bitmap = new Bitmap(18, 18, PixelFormat.Format32bppRgba);
			using (Graphics graphics = new Graphics(bitmap))
			{
				Color color = on ? Colors.Black : Colors.Silver;
				Pen pen = new Pen(color, 1.5f);
				graphics.DrawRectangle(color, 1f, 3f, 15f, 11f);
				switch (icon)
				{
					case MarkIcon.Center:
						graphics.DrawLine(pen, 5f, 8.5f, 13f, 8.5f);
						graphics.DrawLine(pen, 9f, 4.5f, 9f, 12.5f);
						break;
					case MarkIcon.Dots:
						foreach (float x in new float[] { 6.5f, 11.5f })
						{
							foreach (float y in new float[] { 7f, 11f })
								graphics.FillEllipse(color, x - 1.5f, y - 1.5f, 3f, 3f);
						}
						break;
					case MarkIcon.Lines:
						Pen thinPen = new Pen(color, 1f);
						graphics.DrawLine(thinPen, 6.5f, 5f, 6.5f, 13f);
						graphics.DrawLine(thinPen, 11.5f, 5f, 11.5f, 13f);
						graphics.DrawLine(thinPen, 3f, 7.5f, 15f, 7.5f);
						graphics.DrawLine(thinPen, 3f, 10.5f, 15f, 10.5f);
						break;
					case MarkIcon.AspectLabel:
						graphics.DrawText(Fonts.Sans(6.5f, FontStyle.Bold, FontDecoration.None), color, 3f, 6f, "A");
						break;
				}
			}
			return bitmap;
		}

		/// <summary>
		/// The first three items are the presets in s_safeFramePresets order. If the stored
		/// coverage is not within 0.01 of any preset, a "Custom (x%)" item is added and selected.
		/// "Custom…" is always last. For example, coverage 92.5 gives Off, Action, Title, Custom
		/// (92.5%), Custom… with index 3 selected and enterCustomIndex equal to 4.
		/// </summary>
		private Control MakeSafeFrameGroup(WatchedViewport watched, Reticle reticle)
		{
			DropDown dropDown = new DropDown { ToolTip = mStr_safeFrameTooltip };
			dropDown.Items.Add(mStr_safeOff);
			dropDown.Items.Add(mStr_safeAction);
			dropDown.Items.Add(mStr_safeTitle);

			double coverage = reticle.GetSafeFrameCoverage();
			int selected = Array.FindIndex(s_safeFramePresets, preset => Math.Abs(preset - coverage) < 0.01);
			int customValueIndex = -1;
			if (selected < 0)
			{
				customValueIndex = dropDown.Items.Count;
				dropDown.Items.Add(string.Format(mStr_safeCustomValue, coverage));
				selected = customValueIndex;
			}
			int enterCustomIndex = dropDown.Items.Count;
			dropDown.Items.Add(mStr_safeEnterCustom);
			dropDown.SelectedIndex = selected;

			dropDown.SelectedIndexChanged += (sender, e) =>
			{
				int index = dropDown.SelectedIndex;
				// Picking a preset makes any custom-value item stale, so the table is rebuilt only
				// when that item exists.
				if (index >= 0 && index < s_safeFramePresets.Length)
				{
					reticle.SetSafeFrameCoverage(s_safeFramePresets[index]);
					watched.Redraw();
					if (customValueIndex >= 0)
						RebuildReticleTableLater();
				}
				else if (index == enterCustomIndex)
				{
					// The number box opens only after the selection event has finished. The forced
					// rebuild runs even on cancel or on an out-of-range value, which moves the
					// drop-down off "Custom…" and back to the actual coverage.
					Application.Instance.AsyncInvoke(() =>
					{
						double value = reticle.HasSafeFrame() ? reticle.GetSafeFrameCoverage() : 95.0;
						// Only values from 50 to 100 inclusive are accepted, rounded to 0.1. A
						// value outside that range is dropped without a message.
						if (Dialogs.ShowNumberBox(mStr_safeCustomTitle, mStr_safeCustomMessage, ref value) && value >= 50.0 && value <= 100.0)
						{
							reticle.SetSafeFrameCoverage(Math.Round(value, 1));
							watched.Redraw();
						}
						RebuildReticleTable(true);
					});
				}
			};
			return dropDown;
		}

		private Control MakeMatteGroup(WatchedViewport watched, Reticle reticle)
		{
			CheckBox check = new CheckBox { Text = mStr_matte, Checked = reticle.GetExtMaskDraw(), ToolTip = mStr_matteTooltip, Width = ColMatte };
			check.CheckedChanged += (sender, e) =>
			{
				reticle.SetExtMaskDraw(check.Checked ?? false);
				watched.Redraw();
			};

			Button colorButton = new Button { Image = MakeSwatch(reticle.GetExtMaskEtoColor(), 18), ToolTip = mStr_matteColor, MinimumSize = Size.Empty, Width = ColSwatch };
			colorButton.Click += (sender, e) =>
			{
				Color4f color = new Color4f(reticle.GetExtMaskSystemColor());
				// The second argument lets the dialog edit alpha, so the matte can be partly or
				// fully transparent.
				if (Dialogs.ShowColorDialog(ref color, true))
				{
					// Converts from Color4f to a System color, then to a packed ARGB integer and
					// into an Eto color, so the alpha survives the conversion.
					reticle.SetExtMaskColor(Color.FromArgb(color.AsSystemColor().ToArgb()));
					colorButton.Image = MakeSwatch(reticle.GetExtMaskEtoColor(), 18);
					watched.Redraw();
				}
			};

			return new StackLayout
			{
				Orientation = Orientation.Horizontal,
				VerticalContentAlignment = VerticalAlignment.Center,
				Spacing = 2,
				Items = { check, colorButton }
			};
		}

		private Control MakeDeleteButton(WatchedViewport watched, Reticle reticle)
		{
			Button button = PanelIcons.MakeButton(m_removeReticleIcon, "✕", 18);
			button.ToolTip = mStr_deleteReticle;
			button.MinimumSize = Size.Empty;
			button.Click += (sender, e) =>
			{
				// Refit and rebuild happen only when RemoveReticle reports that it removed
				// something.
				if (watched.RemoveReticle(reticle))
				{
					watched.Refit();
					RebuildReticleTableLater();
				}
			};
			return button;
		}

		/// <summary>
		/// A checkerboard is drawn under the fill, so a color with low alpha shows a pattern
		/// instead of looking solid. Cells are size / 4 but never smaller than 2: an 18-pixel
		/// swatch gets 4-pixel cells starting at 0, 4, 8, 12 and 16, with the last row and column
		/// clipped. The border is drawn at size - 1 so it stays inside the bitmap.
		/// </summary>
		private static Bitmap MakeSwatch(Color color, int size)
		{
			Bitmap bitmap = new Bitmap(size, size, PixelFormat.Format32bppRgba);
			using (Graphics graphics = new Graphics(bitmap))
			{
				// Checkerboard behind the color, so transparency shows:
				int cell = Math.Max(2, size / 4);
				for (int y = 0; y < size; y += cell)
				{
					for (int x = 0; x < size; x += cell)
					{
						// Cells whose column and row indexes have an even sum are gray and the
						// rest are white, which alternates the colors.
						bool dark = (x / cell + y / cell) % 2 == 0;
						graphics.FillRectangle(dark ? Colors.Gray : Colors.White, x, y, cell, cell);
					}
				}
				graphics.FillRectangle(color, 0f, 0f, size, size);
				graphics.DrawRectangle(Colors.Black, 0f, 0f, size - 1, size - 1);
			}
			return bitmap;
		}

		/// <summary>
		/// Fits the gate into the inner 38 by 22 area, then fits the reticle inside the gate. The
		/// 2-pixel pen is inset by 1 so the line stays within the reticle rectangle. For example,
		/// gate 1.5: 38 / 1.5 = 25.3, which is more than 22, so the gate is 33 by 22 at x = 3.5;
		/// then reticle 2.39: 33 / 2.39 = 13.8 high, centered at y = 5.1.
		/// </summary>
		private static Bitmap MakeThumbnail(float aspect, float gateAspect, Color reticleColor, bool visible, Image? soloOverlay)
		{
			Bitmap bitmap = new Bitmap(ColThumb, 24, PixelFormat.Format32bppRgba);
			using (Graphics graphics = new Graphics(bitmap))
			{
				graphics.FillRectangle(visible ? Colors.LightCyan : Colors.DarkGray, 0f, 0f, ColThumb, 24f);
				RectangleF gateRect = Fit(new RectangleF(1f, 1f, 38f, 22f), gateAspect);
				graphics.DrawRectangle(visible ? Colors.SteelBlue : Colors.DimGray, gateRect.X, gateRect.Y, gateRect.Width, gateRect.Height);
				RectangleF reticleRect = Fit(gateRect, aspect);
				Color lineColor = visible ? reticleColor : Colors.Gray;
				graphics.DrawRectangle(new Pen(lineColor, 2f), reticleRect.X + 1f, reticleRect.Y + 1f, reticleRect.Width - 2f, reticleRect.Height - 2f);
				// The solo overlay sits on a white disc that is 85% opaque, centered in the 40 by
				// 24 thumbnail, so it stays readable over any reticle color.
				if (soloOverlay != null)
				{
					graphics.FillEllipse(new Color(1f, 1f, 1f, 0.85f), 10f, 2f, 20f, 20f);
					graphics.DrawImage(soloOverlay, 12f, 4f, 16f, 16f);
				}
			}
			return bitmap;
		}

		/// <summary>
		/// Returns null unless this reticle is the soloed one. It prefers the solo icon and falls
		/// back to a small drawn glyph when the icon did not load.
		/// </summary>
		private Image? SoloOverlay(WatchedViewport watched, Reticle reticle)
		{
			if (!watched.IsSoloed(reticle))
				return null;
			if (m_soloIcon != null)
				return PanelIcons.Sized(m_soloIcon, 16);

			Bitmap bitmap = new Bitmap(16, 16, PixelFormat.Format32bppRgba);
			using (Graphics graphics = new Graphics(bitmap))
			{
				graphics.AntiAlias = true;
				graphics.DrawEllipse(new Pen(Colors.Black, 1.6f), 1.5f, 4.5f, 13f, 7f);
				graphics.FillEllipse(Colors.Black, 5f, 5f, 6f, 6f);
				graphics.FillEllipse(Colors.White, 6.2f, 6.2f, 1.8f, 1.8f);
			}
			return bitmap;
		}

		/// <summary>
		/// Reacts only to the primary button, and marks the event handled. A click on the soloed
		/// reticle ends solo; any other click solos this reticle. The table is then rebuilt so
		/// every thumbnail's overlay is updated.
		/// </summary>
		private ImageView MakeSoloThumbnail(WatchedViewport watched, Reticle reticle, Image image)
		{
			ImageView view = new ImageView { Image = image, ToolTip = mStr_soloTooltip, Cursor = Cursors.Pointer };
			view.MouseDown += (sender, e) =>
			{
				if (e.Buttons != MouseButtons.Primary)
					return;
				e.Handled = true;
				if (watched.IsSoloed(reticle))
					watched.EndSolo(true);
				else
					watched.Solo(reticle);
				RebuildReticleTableLater();
			};
			return view;
		}

		/// <summary>
		/// Returns true after ending an active solo, and callers then skip their own action. This
		/// way a click while soloed only leaves solo mode.
		/// </summary>
		private bool EndSoloFirst(WatchedViewport watched)
		{
			if (watched.GetSoloReticle() == null)
				return false;
			watched.EndSolo(false);
			RebuildReticleTableLater();
			return true;
		}

		/// <summary>
		/// Returns the largest rectangle of the given aspect, centered in the container. The height
		/// is tried first from the full width, and the width shrinks only when that height does not
		/// fit. An aspect of zero or less returns the container unchanged.
		/// </summary>
		private static RectangleF Fit(RectangleF container, float aspect)
		{
			if (aspect <= 0f)
				return container;
			float width = container.Width;
			float height = container.Width / aspect;
			if (height > container.Height)
			{
				height = container.Height;
				width = height * aspect;
			}
			return new RectangleF(container.X + (container.Width - width) / 2f, container.Y + (container.Height - height) / 2f, width, height);
		}

		/// <summary>
		/// Uses the shown or hidden icon when it loaded. Otherwise it draws a bulb shape: gold for
		/// visible and blue for hidden.
		/// </summary>
		private Image MakeBulb(bool visible)
		{
			Icon? icon = visible ? m_reticleShownIcon : m_reticleHiddenIcon;
			if (icon != null)
				return PanelIcons.Sized(icon, 16);

			Bitmap bitmap = new Bitmap(16, 16, PixelFormat.Format32bppRgba);
			using (Graphics graphics = new Graphics(bitmap))
			{
				Color color = visible ? Colors.Gold : Colors.CornflowerBlue;
				graphics.FillEllipse(color, 3f, 1f, 10f, 10f);
				graphics.DrawEllipse(Colors.DimGray, 3f, 1f, 10f, 10f);
				graphics.FillRectangle(Colors.DimGray, 6f, 11f, 4f, 4f);
			}
			return bitmap;
		}

		private static LabelSeparator MakeTopDivider(string text)
		{
			LabelSeparator separator = new LabelSeparator { Text = text };
			// On macOS the separators are given a darker gray line color.
			if (Rhino.Runtime.HostUtils.RunningOnOSX)
				separator.Color = Colors.DarkGray;
			return separator;
		}

		private static Rhino.UI.Controls.Divider MakeDivider()
		{
			Rhino.UI.Controls.Divider divider = new Rhino.UI.Controls.Divider();
			if (Rhino.Runtime.HostUtils.RunningOnOSX)
				divider.Color = Colors.DarkGray;
			return divider;
		}

		/// <summary>
		/// Ignores programmatic changes, out-of-range indexes and reselection of the camera already
		/// in use. The rebuild is forced because a camera change does not show in the table's
		/// snapshot check.
		/// </summary>
		private void OnCameraSelected()
		{
			if (m_updatingControls)
				return;
			WatchedViewport watched = GetWatched();
			int index = m_cameraDropDown.SelectedIndex;
			if (watched == null || index < 0 || index >= m_cameraDropDownItems.Count)
				return;
			if (ReferenceEquals(watched.GetCamera(), m_cameraDropDownItems[index]))
				return;
			watched.SetCamera(m_cameraDropDownItems[index]);
			RebuildReticleTable(true);
		}

		private void OnLensChanged()
		{
			if (m_updatingControls)
				return;
			WatchedViewport watched = GetWatched();
			if (watched == null)
				return;
			// Multiplier update and redraw run only when SetLensLength returns true.
			if (watched.SetLensLength(m_lensStepper.Value))
			{
				watched.UpdateLensMultiplier();
				watched.Redraw();
			}
		}

		private void OnAnamorphicChanged()
		{
			if (m_updatingControls)
				return;
			WatchedViewport watched = GetWatched();
			if (watched == null)
				return;
			bool anamorphic = m_anamorphicCheck.Checked ?? false;
			m_squeezeStepper.Enabled = anamorphic;
			// The squeeze is stored before the anamorphic flag, so turning the flag on uses
			// whatever squeeze the stepper holds at that moment.
			watched.SetAnamorphicSqueeze(m_squeezeStepper.Value);
			watched.SetAnamorphic(anamorphic);
			RebuildReticleTable(true);
		}

		private void OnSqueezeChanged()
		{
			if (m_updatingControls)
				return;
			WatchedViewport watched = GetWatched();
			if (watched == null)
				return;
			watched.SetAnamorphicSqueeze(m_squeezeStepper.Value);
			// The table is rebuilt only while anamorphic is on. Otherwise the squeeze is stored
			// without a rebuild.
			if (watched.GetIsAnamorphic())
				RebuildReticleTable(true);
		}

		/// <summary>
		/// Puts the control and a help button on one line inside their own vertical section. The
		/// control takes the spare width, and the help button keeps its fixed width at the right.
		/// </summary>
		private void AddRowWithHelp(DynamicLayout layout, Control control)
		{
			layout.BeginVertical();
			layout.BeginHorizontal();
			layout.Add(control, true);
			layout.Add(MakeHelpButton(), false);
			layout.EndHorizontal();
			layout.EndVertical();
		}

		private Button MakeHelpButton()
		{
			Button button = new Button { Text = "?", ToolTip = mStr_helpTooltip, MinimumSize = Size.Empty, Width = ColBulb };
			button.Click += (sender, e) => CameraToolsHelp.Show("Camera_Tools");
			return button;
		}

		private Button MakeHeightButton()
		{
			Button button = PanelIcons.MakeButton(m_cameraHeightIcon, mStr_setHeight, 24);
			button.ToolTip = mStr_setHeightTooltip;
			button.Click += (sender, e) => OnSetHeight();
			return button;
		}

		private Button MakeLevelButton()
		{
			Button button = PanelIcons.MakeButton(m_levelCameraIcon, "Level", 24);
			button.ToolTip = mStr_levelTooltip;
			button.Click += (sender, e) => RhinoApp.RunScript("_Camera_Level", false);
			return button;
		}

		/// <summary>
		/// Both lock check boxes share this handler, which writes only the lock whose state differs
		/// from the viewport's.
		/// </summary>
		private void OnLockChanged()
		{
			if (m_updatingControls)
				return;
			WatchedViewport watched = GetWatched();
			if (watched == null)
				return;
			bool lockHeight = m_lockHeightCheck.Checked ?? false;
			if (watched.GetLockHeight() != lockHeight)
				watched.SetLockHeight(lockHeight);
			bool lockLevel = m_lockLevelCheck.Checked ?? false;
			if (watched.GetLockLevel() != lockLevel)
				watched.SetLockLevel(lockLevel);
		}

		private void OnViewportText()
		{
			WatchedViewport watched = GetWatched();
			if (watched == null)
				return;
			// ShowModal blocks until the text dialog closes, and then the panel refreshes to show
			// any changes.
			new ViewportTextDialog(watched).ShowModal(this);
			RefreshPanel();
		}

		private void OnSetHeight()
		{
			// This is the only script run with echo on. Camera_Level, Camera_SmartTarget and
			// Camera_SmartTargetPlane run with echo off.
			RhinoApp.RunScript("_Camera_Height", true);
		}

		/// <summary>
		/// Collects the colors already in use and passes them to the dialog. On OK it stores the
		/// chosen aspect and weight in the static fields, so the next dialog opens with them, even
		/// in another panel instance. The new reticle gets a matte color of 128 gray with 128
		/// alpha.
		/// </summary>
		private void OnNewReticle()
		{
			WatchedViewport watched = GetWatched();
			if (watched == null)
				return;

			List<Color> usedColors = new List<Color>();
			foreach (Reticle reticle in watched.m_reticleList)
				usedColors.Add(reticle.GetReticleEtoColor());

			NewReticleDialog dialog = new NewReticleDialog(s_lastNewAspect, s_lastNewWeight, usedColors);
			if (dialog.ShowModal(this))
			{
				s_lastNewAspect = dialog.Aspect;
				s_lastNewWeight = dialog.Weight;
				watched.AddReticle((float)dialog.Aspect, dialog.ReticleColor, dialog.Weight, true, Color.FromArgb(128, 128, 128, 128));
				watched.Refit();
				RebuildReticleTable(true);
			}
		}

		/// <summary>
		/// The edit box starts with the aspect at two decimals in the current culture. Cancel
		/// returns false. Text that does not parse shows a message and returns false, leaving
		/// aspect unchanged. Success rounds to two decimals, so "16:9" gives 1.777… and then 1.78.
		/// </summary>
		private bool AskForAspect(string title, string message, ref double aspect)
		{
			string defaultText = aspect.ToString("0.00", CultureInfo.CurrentCulture);
			if (!Dialogs.ShowEditBox(title, message, defaultText, false, out string text))
				return false;
			if (!TryParseAspect(text, out double parsed))
			{
				Dialogs.ShowMessage(mStr_badAspect, title);
				return false;
			}
			aspect = Math.Round(parsed, 2);
			return true;
		}

		// Accepts a plain number (2.39) or a ratio (16:9).
		internal static bool TryParseAspect(string text, out double aspect)
		{
			aspect = 0.0;
			if (string.IsNullOrWhiteSpace(text))
				return false;
			// More than one colon is rejected, and text without a colon has an implied height of
			// 1. Zero or negative parts fail, so "16:0" and "-2" both return false.
			string[] parts = text.Split(':');
			if (parts.Length > 2)
				return false;
			if (!TryParseNumber(parts[0], out double width))
				return false;
			double height = 1.0;
			if (parts.Length == 2 && !TryParseNumber(parts[1], out height))
				return false;
			if (width <= 0.0 || height <= 0.0)
				return false;
			aspect = width / height;
			return true;
		}

		/// <summary>
		/// Tries the current culture first and then the invariant culture. In a culture that uses a
		/// comma for decimals, "2,39" passes the first attempt and "2.39" passes the second.
		/// </summary>
		private static bool TryParseNumber(string text, out double value)
		{
			text = text.Trim();
			return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
				|| double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
		}

		/// <summary>
		/// Does nothing at position -2. At -1 it asks CheckViewport to enable watching. With a
		/// valid index it turns the existing entry's mask back on and redraws it.
		/// </summary>
		private void OnWatchViewport()
		{
			if (m_viewPosition == -2)
				return;
			if (m_viewPosition == -1)
			{
				WatchedViewports.CheckViewport(WatchedViewports.maskDrawStatus.Enable);
			}
			else
			{
				WatchedViewport watched = GetWatched();
				if (watched != null)
				{
					watched.SetMaskStatus(true);
					watched.Redraw();
				}
			}
			RefreshPanel();
		}

		private void OnUnwatchViewport()
		{
			// Only a valid watch index can be disabled. A negative position returns without
			// calling CheckViewport.
			if (m_viewPosition < 0)
				return;
			WatchedViewports.CheckViewport(WatchedViewports.maskDrawStatus.Disable);
			RefreshPanel();
		}

		/// <summary>
		/// A left click arrives as Click and runs Camera_SmartTarget. A right click is caught in
		/// MouseDown, marked handled, and runs Camera_SmartTargetPlane instead.
		/// </summary>
		private Button MakeSmartTargetButton()
		{
			Button button = PanelIcons.MakeButton(m_smartTargetIcon, "SmartTarget", 24);
			button.ToolTip = mStr_smartTargetTooltip;
			button.Click += (sender, e) => RhinoApp.RunScript("_Camera_SmartTarget", false);
			button.MouseDown += (sender, e) =>
			{
				if (e.Buttons == MouseButtons.Alternate)
				{
					e.Handled = true;
					RhinoApp.RunScript("_Camera_SmartTargetPlane", false);
				}
			};
			return button;
		}

		public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
		{
			RefreshPanel();
		}

		public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
		{
		}

		/// <summary>
		/// Clears every entry in the shared static watch list, not only this document's. It then
		/// syncs the mask conduit with the empty list and redraws the active document's views so
		/// the reticles disappear.
		/// </summary>
		public void PanelClosing(uint documentSerialNumber, bool onClosedDocument)
		{
			WatchedViewports.watchList.Clear();
			WatchedViewport.SyncMaskConduit();
			RhinoDoc.ActiveDoc?.Views.Redraw();
		}

		/// <summary>
		/// Selects the glyph MakeMarkIcon draws inside the common frame.
		/// </summary>
		private enum MarkIcon
		{
			Center,
			Dots,
			Lines,
			AspectLabel
		}

		/// <summary>
		/// The two pages RefreshPanel switches between. Any other state is decided from the
		/// viewport, not from this value.
		/// </summary>
		private enum PageType
		{
			CameraManager,
			ReticleManager
		}
	}
}
