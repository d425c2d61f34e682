/*
 * Shows the camera library in a multi-select grid with buttons that act on the selected rows, and
 * keeps the grid in step with the library and the watched viewport. The sort column and direction
 * are static, so every instance shares them and they outlast the page. Most actions change the
 * library through CameraLibrary and then call RefreshList. RefreshList rebuilds the grid from a
 * sorted copy of the library, moves the in-use mark, restores the selection and re-enables the
 * buttons. The watched viewport is looked up through a delegate on each use, and it may be null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;

namespace CameraTools
{
  /// <summary>
  /// The Manager panel's "Camera Manager" page.
  ///
  /// Lists every camera in the <see cref="CameraLibrary"/>, sorted by manufacturer, model
  /// name or gate size (click a column title to sort), and lets you use, add, edit, delete
  /// or set the default camera. <see cref="RefreshList"/> redraws this grid.
  /// "Use" applies the selected camera to the watched viewport.
  /// </summary>
  class CameraManagerView : Panel
  {
    /// <summary>What the list is sorted by. DefaultOrder breaks ties.</summary>
    enum SortColumn { Manufacturer, Name, GateWidth, GateHeight, Aspect }

    /// <summary>
    /// Called each time it's needed, never cached; a null result disables "Use" and leaves no row
    /// marked in use.
    /// </summary>
    readonly Func<WatchedViewport> m_getWatched;
    readonly Action m_onCameraUsed;
    readonly GridView m_grid;
    readonly Button m_useButton;
    readonly Button m_deleteButton;
    readonly Button m_defaultButton;
    readonly Button m_editButton;
    /// <summary>
    /// Holds the five sortable columns only; the "In use" column isn't here, so it never gets a
    /// sort arrow.
    /// </summary>
    readonly Dictionary<SortColumn, GridColumn> m_columns = new Dictionary<SortColumn, GridColumn>();
    /// <summary>
    /// Plain titles, kept apart because the columns' HeaderText has an arrow appended to it.
    /// </summary>
    readonly Dictionary<SortColumn, string> m_columnTitles = new Dictionary<SortColumn, string>();
    /// <summary>
    /// Compared with ReferenceEquals, so only the very instance the viewport returns gets the check
    /// mark, not an equal copy.
    /// </summary>
    Camera m_currentCamera;

    // Kept across re-opens: the section remembers how it was last sorted.
    static SortColumn s_sortColumn = SortColumn.Manufacturer;
    /// <summary>
    /// Static, shared by every instance of this page.
    /// </summary>
    static bool s_sortAscending = true;

    readonly string mStr_title = LOC.STR("Camera Manager");
    readonly string mStr_back = LOC.STR("Back");
    readonly string mStr_inUse = LOC.STR("In use");
    readonly string mStr_manufacturer = LOC.STR("Manufacturer");
    readonly string mStr_camera = LOC.STR("Camera");
    readonly string mStr_gateWidth = LOC.STR("Gate Width (mm)");
    readonly string mStr_gateHeight = LOC.STR("Gate Height (mm)");
    readonly string mStr_aspect = LOC.STR("Aspect");
    readonly string mStr_use = LOC.STR("Use for This Viewport");
    readonly string mStr_add = LOC.STR("Add Camera…");
    readonly string mStr_edit = LOC.STR("Edit…");
    readonly string mStr_editFailed = LOC.STR("Another camera in the list already has that manufacturer, name and gate size.");
    readonly string mStr_exportTooltip = LOC.STR("Export the selected cameras (all cameras if none are selected)");
    readonly string mStr_deleteManyConfirm = LOC.STR("Delete {0} cameras from the camera list?");
    readonly string mStr_cantDeleteAll = LOC.STR("The camera list needs at least one camera, so they can't all be deleted.");
    readonly string mStr_delete = LOC.STR("Delete");
    readonly string mStr_makeDefault = LOC.STR("Make Default");
    readonly string mStr_import = LOC.STR("Import…");
    readonly string mStr_export = LOC.STR("Export…");
    readonly string mStr_restore = LOC.STR("Restore Built-in Cameras");
    readonly string mStr_sortHint = LOC.STR("Click a column title to sort; click again to reverse. Double-click a camera to use it. Ctrl / Shift-click to select several cameras to export or delete.");
    readonly string mStr_deleteConfirm = LOC.STR("Delete {0} from the camera list?");
    readonly string mStr_cantDeleteLast = LOC.STR("The camera list needs at least one camera.");
    readonly string mStr_libraryFilter = LOC.STR("Camera Library (*.xml)");
    /// <summary>
    /// {0} is the number added and {1} the number skipped, both from CameraLibrary.Import.
    /// </summary>
    readonly string mStr_importResult = LOC.STR("Added {0} camera(s). {1} were already in the list or not valid.");
    readonly string mStr_importFailed = LOC.STR("Could not read cameras from that file:\n{0}");
    readonly string mStr_exportFailed = LOC.STR("Could not write the camera list:\n{0}");
    readonly string mStr_restoreResult = LOC.STR("Added back {0} built-in camera(s).");
    readonly string mStr_restoreRemoved = LOC.STR("Removed {0} camera(s) that weren't built in.");
    readonly string mStr_alreadyInList = LOC.STR("That camera is already in the list.");

    /// <param name="getWatched">Resolves the watched viewport at the moment it's needed.</param>
    /// <param name="onBack">Return to the panel's main page.</param>
    /// <param name="onCameraUsed">
    /// Fired after the watched viewport starts using the selected camera
    /// or after a camera in use is edited in place.
    /// </param>
    public CameraManagerView(Func<WatchedViewport> getWatched, Action onBack, Action onCameraUsed)
    {
      m_getWatched = getWatched;
      m_onCameraUsed = onCameraUsed;

      var back = new Button { Text = $"‹ {mStr_back}" };
      back.Click += (sender, e) => onBack?.Invoke();

      // "Use for This Viewport", "Edit…" and "Make Default" act on a single selected camera.
      m_grid = new GridView { AllowMultipleSelection = true, ShowHeader = true, Height = 320 };
      // The check mark wins over "default" when the camera in use is also the default. This column
      // has no ID, so header clicks on it are ignored.
      m_grid.Columns.Add(new GridColumn
      {
        HeaderText = mStr_inUse,
        DataCell = new TextBoxCell
        {
          Binding = Binding.Delegate<Camera, string>(c => ReferenceEquals(c, m_currentCamera) ? "✔" : c.IsDefault ? "default" : "")
        },
        Editable = false,
        Sortable = false
      });
      AddColumn(SortColumn.Manufacturer, mStr_manufacturer, c => c.Manufacturer, TextAlignment.Left);
      AddColumn(SortColumn.Name, mStr_camera, c => c.Name, TextAlignment.Left);
      // The grid doesn't sort by these strings; the row order comes from CurrentOrder's numeric
      // compares.
      AddColumn(SortColumn.GateWidth, mStr_gateWidth, c => c.GateWidth.ToString("0.00"), TextAlignment.Right);
      AddColumn(SortColumn.GateHeight, mStr_gateHeight, c => c.GateHeight.ToString("0.00"), TextAlignment.Right);
      // e.g. an aspect of 1.5 shows as "1.50 : 1".
      AddColumn(SortColumn.Aspect, mStr_aspect, c => c.Aspect.ToString("0.00") + " : 1", TextAlignment.Right);
      m_grid.ColumnHeaderClick += (sender, e) => OnHeaderClick(e.Column);
      m_grid.SelectionChanged += (sender, e) => UpdateButtons();
      // With several rows selected, a double-click does nothing, because OnUseCamera needs exactly
      // one camera.
      m_grid.CellDoubleClick += (sender, e) => OnUseCamera();

      m_useButton = new Button { Text = mStr_use };
      m_useButton.Click += (sender, e) => OnUseCamera();

      var add = new Button { Text = mStr_add };
      add.Click += (sender, e) => OnAddCamera();

      m_deleteButton = new Button { Text = mStr_delete };
      m_deleteButton.Click += (sender, e) => OnDeleteCamera();

      m_defaultButton = new Button { Text = mStr_makeDefault };
      m_defaultButton.Click += (sender, e) => OnMakeDefault();

      m_editButton = new Button { Text = mStr_edit };
      m_editButton.Click += (sender, e) => OnEditCamera();

      var import = new Button { Text = mStr_import, Image = PanelIcons.Sized(PanelIcons.Load("CameraImport.ico"), 24), ImagePosition = ButtonImagePosition.Left };
      import.Click += (sender, e) => OnImport();

      var export = new Button { Text = mStr_export, Image = PanelIcons.Sized(PanelIcons.Load("CameraExport.ico"), 24), ImagePosition = ButtonImagePosition.Left, ToolTip = mStr_exportTooltip };
      export.Click += (sender, e) => OnExport();

      var restore = new Button { Text = mStr_restore };
      restore.Click += (sender, e) => OnRestore();

      var layout = new DynamicLayout
      {
        DefaultSpacing = new Size(5, 5),
        Padding = new Padding(10)
      };
      layout.AddSeparateRow(back, null);
      layout.AddRow(new LabelSeparator { Text = mStr_title });
      layout.AddRow(new Label { Text = mStr_sortHint, Wrap = WrapMode.Word });
      layout.Add(m_grid, yscale: true);
      layout.AddSeparateRow(m_useButton, m_defaultButton, null);
      layout.AddSeparateRow(add, m_editButton, m_deleteButton, null);
      layout.AddSeparateRow(import, export, null);
      layout.AddSeparateRow(restore, null);
      Content = layout;

      // Arrows first, so the first fill already shows the static sort inherited from an earlier
      // instance.
      UpdateHeaderArrows();
      RefreshList();
    }

    void AddColumn(SortColumn column, string title, Func<Camera, string> text, TextAlignment alignment)
    {
      // The enum name is the ID, so OnHeaderClick can parse it back into a SortColumn.
      var gridColumn = new GridColumn
      {
        ID = column.ToString(),
        HeaderText = title,
        DataCell = new TextBoxCell { Binding = Binding.Delegate<Camera, string>(text), TextAlignment = alignment },
        Editable = false,
        Sortable = true
      };
      m_columns[column] = gridColumn;
      m_columnTitles[column] = title;
      m_grid.Columns.Add(gridColumn);
    }

    /// <summary>
    /// Shows the current camera library, orders it, checked-marks the watched viewport's camera and
    /// keeps the existing selection when it still applies.
    /// </summary>
    public void RefreshList()
    {
      // Captured before the DataStore is replaced, then mapped to row indices in the new list.
      var selected = SelectedCameras();
      m_currentCamera = m_getWatched()?.GetCamera();
      // Sorting a copy leaves the library's own order untouched.
      var cameras = new List<Camera>(CameraLibrary.Cameras);
      cameras.Sort(CurrentOrder);
      m_grid.DataStore = cameras;

      // Cameras no longer in the library give -1 and are dropped.
      var rows = selected.Select(c => cameras.IndexOf(c)).Where(i => i >= 0).ToList();
      // When no earlier selection survives, the camera in use is selected instead.
      if (rows.Count == 0 && m_currentCamera != null)
      { int index = cameras.IndexOf(m_currentCamera); if (index >= 0) rows.Add(index); }
      if (rows.Count > 0) { m_grid.SelectedRows = rows; m_grid.ScrollToRow(rows[0]); }
      UpdateButtons();
    }

    /// <summary>
    /// A null selection becomes an empty list, so callers can count without a null check.
    /// </summary>
    List<Camera> SelectedCameras() => m_grid.SelectedItems?.OfType<Camera>().ToList() ?? new List<Camera>();
    /// <summary>
    /// Null for zero rows and for several rows alike.
    /// </summary>
    Camera SingleSelectedCamera() { var selected = SelectedCameras(); return selected.Count == 1 ? selected[0] : null; }

    void UpdateButtons()
    {
      var selected = SelectedCameras();
      var camera = selected.Count == 1 ? selected[0] : null;
      m_useButton.Enabled = camera != null && m_getWatched() != null;
      m_editButton.Enabled = camera != null;
      m_defaultButton.Enabled = camera != null && !camera.IsDefault;
      // Deleting stays possible only while at least one camera would remain; with 5 cameras,
      // selecting all 5 disables the button.
      m_deleteButton.Enabled = selected.Count > 0 && selected.Count < CameraLibrary.Cameras.Count;
    }

    // ---- Sorting ------------------------------------------------------------------

    void OnHeaderClick(GridColumn gridColumn)
    {
      // Also skips the "In use" column, whose ID is unset and doesn't parse.
      if (gridColumn == null || !Enum.TryParse(gridColumn.ID, out SortColumn column)) return;
      if (column == s_sortColumn) s_sortAscending = !s_sortAscending;
      else
      {
        s_sortColumn = column;
        // Text columns start A-Z, numbers start with the largest.
        s_sortAscending = column == SortColumn.Manufacturer || column == SortColumn.Name;
      }
      UpdateHeaderArrows();
      RefreshList();
    }

    void UpdateHeaderArrows()
    {
      // Rebuilt from the plain titles, so the sorted column alone shows an arrow.
      foreach (var pair in m_columns)
      {
        string arrow = pair.Key == s_sortColumn ? (s_sortAscending ? " ▲" : " ▼") : "";
        pair.Value.HeaderText = m_columnTitles[pair.Key] + arrow;
      }
    }

    /// <summary>
    /// Comparer for the current sort: the chosen column first, DefaultOrder for ties so the
    /// list stays deterministic. Reversing the primary compare keeps ties in their order on
    /// a descending sort too.
    /// </summary>
    static int CurrentOrder(Camera a, Camera b)
    {
      int comparison;
      switch (s_sortColumn)
      {
        case SortColumn.Manufacturer:
          // Manufacturers use the library's own comparer rather than a plain string compare.
          // Otherwise this case does the same as the shared tail below.
          comparison = CameraLibrary.CompareManufacturers(a.Manufacturer, b.Manufacturer);
          if (!s_sortAscending) comparison = -comparison;
          return comparison != 0 ? comparison : CameraLibrary.DefaultOrder(a, b);
        case SortColumn.Name:
          comparison = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
          break;
        case SortColumn.GateWidth:
          comparison = a.GateWidth.CompareTo(b.GateWidth);
          break;
        case SortColumn.GateHeight:
          comparison = a.GateHeight.CompareTo(b.GateHeight);
          break;
        default:
          comparison = a.Aspect.CompareTo(b.Aspect);
          break;
      }
      // Only the primary compare is negated. Descending by width, two 36.00 mm cameras still
      // tie-break in DefaultOrder's ascending order.
      if (!s_sortAscending) comparison = -comparison;
      return comparison != 0 ? comparison : CameraLibrary.DefaultOrder(a, b);
    }

    void OnUseCamera()
    {
      var camera = SingleSelectedCamera();
      var watched = m_getWatched();
      if (camera == null || watched == null) return;

      // Refresh before the callback, so the check mark has already moved when listeners run.
      watched.SetCamera(camera);
      RefreshList();
      m_onCameraUsed?.Invoke();
    }

    void OnMakeDefault()
    {
      var camera = SingleSelectedCamera();
      if (camera == null) return;
      CameraLibrary.SetDefault(camera);
      RefreshList();
    }

    void OnAddCamera()
    {
      // Start from the selected camera's manufacturer, so a run of additions stays in one brand.
      var edited = new CameraEditDialog(SingleSelectedCamera(), editing: false).ShowModal(this);
      if (edited == null) return;

      // False means the library refused the camera as a duplicate; the list is left as it was.
      if (!CameraLibrary.Add(edited))
      {
        Dialogs.ShowMessage(mStr_alreadyInList, mStr_title);
        return;
      }

      // Cleared so RefreshList doesn't restore the old selection; SelectCamera then selects the
      // new camera.
      m_grid.SelectedRow = -1;
      RefreshList();
      SelectCamera(edited);
    }

    void OnEditCamera()
    {
      var camera = SingleSelectedCamera();
      if (camera == null) return;

      // The dialog's Camera only carries the new values; they are applied to the selected camera.
      var edited = new CameraEditDialog(camera, editing: true).ShowModal(this);
      if (edited == null) return;

      // Update changes the selected instance in place, using the dialog's values. On false only
      // the message is shown.
      if (!CameraLibrary.Update(camera, edited.Manufacturer, edited.Name, edited.GateWidth, edited.GateHeight))
      {
        Dialogs.ShowMessage(mStr_editFailed, mStr_title);
        return;
      }

      // Viewports using the edited camera describe it: make them follow the edit.
      bool changedInUse = false;
      // Each viewport holding this instance is given it again so it picks up the new sizes. The
      // callback fires once, however many viewports matched.
      foreach (var watched in WatchedViewports.watchList)
        if (ReferenceEquals(watched.GetCamera(), camera)) { watched.SetCamera(camera); changedInUse = true; }

      RefreshList();
      if (changedInUse) m_onCameraUsed?.Invoke();
    }

    void OnDeleteCamera()
    {
      var selected = SelectedCameras();
      if (selected.Count == 0) return;

      // Repeats the rule UpdateButtons uses to enable Delete, in case this is reached with every
      // camera selected.
      if (selected.Count >= CameraLibrary.Cameras.Count)
      {
        Dialogs.ShowMessage(selected.Count == 1 ? mStr_cantDeleteLast : mStr_cantDeleteAll, mStr_title);
        return;
      }

      // One camera is named in the question; several are only counted.
      string question = selected.Count == 1
        ? string.Format(mStr_deleteConfirm, selected[0].GetCameraManufactAndName())
        : string.Format(mStr_deleteManyConfirm, selected.Count);
      if (MessageBox.Show(this, question, mStr_title, MessageBoxButtons.YesNo, MessageBoxType.Question) != DialogResult.Yes)
        return;

      // The selection is cleared afterwards, so RefreshList falls back to the camera in use.
      foreach (var camera in selected) CameraLibrary.Remove(camera);
      m_grid.SelectedRows = new int[0];
      RefreshList();
    }

    void OnImport()
    {
      var dialog = new OpenFileDialog { Title = mStr_import, MultiSelect = false };
      dialog.Filters.Add(new FileFilter(mStr_libraryFilter, ".xml"));
      // Cancelling the dialog or returning an empty name ends here without touching the library.
      if (dialog.ShowDialog(this) != DialogResult.Ok || string.IsNullOrEmpty(dialog.FileName)) return;

      try
      {
        int skipped;
        // skipped counts cameras already in the list or not valid, per the result message.
        int added = CameraLibrary.Import(dialog.FileName, out skipped);
        RefreshList();
        Dialogs.ShowMessage(string.Format(mStr_importResult, added, skipped), mStr_title);
      }
      catch (Exception exception)
      {
        // When the exception wraps another, the inner message is shown, since it usually holds the
        // actual reason.
        Dialogs.ShowMessage(string.Format(mStr_importFailed, exception.InnerException?.Message ?? exception.Message), mStr_title);
      }
    }

    void OnExport()
    {
      // Selected cameras if any; otherwise the whole list.
      var selected = SelectedCameras();
      // A copy of the library list is passed when nothing is selected.
      ExportCameras(selected.Count > 0 ? selected : new List<Camera>(CameraLibrary.Cameras));
    }

    /// <summary>Asks where to save, then saves the cameras there. True if written.</summary>
    bool ExportCameras(List<Camera> cameras)
    {
      if (cameras == null || cameras.Count == 0) return false;

      // A single camera suggests its own name, e.g. manufacturer "Studio" and name "A/B" give
      // "Studio A_B.xml".
      string suggested = cameras.Count == 1
        ? MakeFileName(cameras[0].Manufacturer + " " + cameras[0].Name) + ".xml"
        : "Cameras.xml";
      var dialog = new Eto.Forms.SaveFileDialog { Title = mStr_export, FileName = suggested };
      dialog.Filters.Add(new FileFilter(mStr_libraryFilter, ".xml"));
      if (dialog.ShowDialog(this) != DialogResult.Ok || string.IsNullOrEmpty(dialog.FileName))
        return false;

      string path = dialog.FileName;
      // An extension is added only when there is none: "cams" becomes "cams.xml", while "cams.v2"
      // is kept.
      if (string.IsNullOrEmpty(System.IO.Path.GetExtension(path))) path += ".xml";

      try
      {
        CameraLibrary.Export(path, cameras);
        return true;
      }
      catch (Exception exception)
      {
        // Unlike import, only the top-level message is shown here.
        Dialogs.ShowMessage(string.Format(mStr_exportFailed, exception.Message), mStr_title);
        return false;
      }
    }

    static string MakeFileName(string text)
    {
      // Replaces each character the platform forbids in file names with an underscore, then trims
      // the ends.
      foreach (char invalid in System.IO.Path.GetInvalidFileNameChars()) text = text.Replace(invalid, '_');
      return text.Trim();
    }

    void OnRestore()
    {
      var nonBuiltIn = CameraLibrary.GetNonBuiltInCameras();
      bool removeNonBuiltIn = false;

      if (nonBuiltIn.Count > 0)
      {
        // Export before anything is deleted, so Abort backs out untouched.
        var dialog = new RestoreCamerasDialog(nonBuiltIn, ExportCameras);
        if (dialog.ShowModal(this) == 0) return;
        removeNonBuiltIn = true;
      }

      int removed;
      // removeNonBuiltIn is true only after the dialog was confirmed; with no non-built-in
      // cameras, the restore only adds.
      int added = CameraLibrary.RestoreDefaults(removeNonBuiltIn, out removed);

      // Saved rows don't survive re-adds and deletions.
      m_grid.SelectedRows = new int[0];
      RefreshList();

      string message = string.Format(mStr_restoreResult, added);
      // The removal count is added only when something was actually removed.
      if (removed > 0) message += " " + string.Format(mStr_restoreRemoved, removed);
      Dialogs.ShowMessage(message, mStr_title);
    }

    void SelectCamera(Camera camera)
    {
      // RefreshList always sets a List<Camera>; the null check covers any other DataStore.
      var cameras = m_grid.DataStore as List<Camera>;
      int index = cameras == null ? -1 : cameras.IndexOf(camera);
      if (index < 0) return;

      m_grid.SelectedRow = index;
      m_grid.ScrollToRow(index);
    }
  }
}
