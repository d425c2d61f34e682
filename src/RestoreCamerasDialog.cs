using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;

namespace CameraTools;

// Asked before restoring the built-in production cameras over a file whose
// own list holds cameras the built-in list does not. The ticked cameras are
// exported before the others are purged.
internal class RestoreCamerasDialog : Dialog<RestoreChoice>
{
  /// <summary>
  /// m_cameras and m_checks are parallel lists: check i belongs to camera i, and SelectedCameras
  /// relies on that order.
  /// </summary>
  private readonly List<Camera> m_cameras;
  private readonly List<CheckBox> m_checks = new();
  private readonly Eto.Forms.Button m_purgeButton;
  private readonly string mStr_exportAndPurge = LOC.STR("Export and Purge…");
  private readonly string mStr_purge = LOC.STR("Purge");

  // The per-selection label is rebuilt by every check change of a select-all
  // pass, at two thousand cameras that is a lot of string work; these are
  // invariant catalog lookups, so they are hoisted out of the loops.

  public RestoreCamerasDialog(
    List<Camera> ownCameras,
    Func<List<Camera>, bool> export)
  {
    m_cameras = ownCameras;
    Title = LOC.STR("Restore Built-in Cameras");
    Resizable = true;
    Padding = new Padding(10);
    MinimumSize = new Size(440, 300);
    ClientSize = new Size(520, 360);
    // Closing by the window frame or Escape leaves Cancel as the result.
    Result = RestoreChoice.Cancel;

    var message = new Label
    {
      Text = string.Format(
        LOC.STR("{0} camera(s) are not in the built-in camera list and will " +
        "be purged. Tick any cameras you want to export before purging."),
        ownCameras.Count),
      Wrap = WrapMode.Word
    };

    var list = new StackLayout
    {
      Orientation = Orientation.Vertical,
      Spacing = 4,
      Padding = new Padding(6)
    };
    foreach (var camera in ownCameras)
    {
      var check = new CheckBox { Text = camera.GetCameraManufactAndName() };
      check.CheckedChanged += (sender, e) => UpdatePurgeButton();
      m_checks.Add(check);
      list.Items.Add(check);
    }
    var scrollable = new Scrollable
    {
      Content = list,
      Border = BorderType.Bezel,
      ExpandContentWidth = true
    };

    var selectAll = new CheckBox { Text = LOC.STR("Select all") };
    selectAll.CheckedChanged += (sender, e) =>
    {
      // Each assignment raises CheckedChanged, so the button label is rebuilt once per camera. An
      // indeterminate (null) state counts as unticked.
      foreach (var check in m_checks)
        check.Checked = selectAll.Checked ?? false;
    };

    m_purgeButton = new Eto.Forms.Button();
    m_purgeButton.Click += (sender, e) =>
    {
      var selected = SelectedCameras();
      // With cameras ticked, the purge only goes ahead when export returns true. A missing
      // callback, or an export that returns false, keeps the dialog open.
      if (selected.Count > 0 && !(export?.Invoke(selected) == true))
        return;
      Close(RestoreChoice.Purge);
    };

    var cancelButton = new Eto.Forms.Button { Text = LOC.STR("Cancel") };
    cancelButton.Click += (sender, e) => Close(RestoreChoice.Cancel);
    AbortButton = cancelButton;

    // Sets the first label after the button exists. Nothing is ticked yet, so it reads Purge.
    UpdatePurgeButton();

    var layout = new DynamicLayout { DefaultSpacing = new Size(6, 8) };
    layout.AddRow(message);
    layout.Add(scrollable, yscale: true);
    layout.AddRow(selectAll);
    layout.AddSeparateRow(null, m_purgeButton, cancelButton);
    Content = layout;
  }

  /// <summary>
  /// Returns cameras in list order, matched to the checks by index.
  /// </summary>
  private List<Camera> SelectedCameras()
  {
    var selected = new List<Camera>();
    for (var i = 0; i < m_checks.Count; i++)
    {
      if (m_checks[i].Checked == true)
        selected.Add(m_cameras[i]);
    }
    return selected;
  }

  private void UpdatePurgeButton()
  {
    m_purgeButton.Text =
      SelectedCameras().Count > 0 ? mStr_exportAndPurge : mStr_purge;
  }
}
