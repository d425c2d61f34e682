/*
 * Edits a copy of the watched viewport's text settings, with one set of controls that always shows
 * the piece picked in the top list. FillPieces rebuilds that list and ShowPiece loads the picked
 * piece into the controls while m_updating is set, so the edit handlers, which pass through Edit,
 * ignore the change events those loads raise. The Camera height piece's visibility is kept in
 * m_showHeight instead of in its item. OnOk normalizes the copy, then gives it and the height
 * toggle to the viewport, and can also store the copy as the document's default.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace CameraTools
{
  /// <summary>
  /// Chooses which text is drawn in a viewport, where, and its color and size; adds, edits and
  /// removes custom pieces; and can make the result the document's default for new viewports.
  /// Works on a copy, which the viewport only gets when the dialog closes with OK.
  /// </summary>
  internal class ViewportTextDialog : Dialog<bool>
  {
    private readonly WatchedViewport m_watched;
    private readonly ViewportTextSettings m_settings;
    private readonly DropDown m_pieces;
    private readonly CheckBox m_show;
    private readonly DropDown m_position;
    private readonly CheckBox m_sameLine;
    private readonly NumericStepper m_size;
    private readonly Button m_editButton;
    private readonly Button m_removeButton;
    private readonly CheckBox m_makeDefault;
    // The Camera height piece is shown by the viewport's own toggle, given it on OK.
    private bool m_showHeight;
    /// <summary>
    /// Set while code fills the controls, so the change events this raises don't write back into
    /// the selected piece.
    /// </summary>
    private bool m_updating;

    public ViewportTextDialog(WatchedViewport watched)
    {
      m_watched = watched;
      // Cloned so that Cancel, which closes without calling OnOk, leaves the viewport's own
      // settings untouched.
      m_settings = watched.GetTextSettings().Clone();
      m_showHeight = watched.GetShowHeight();

      Title = LOC.STR("Viewport Text");
      Padding = new Padding(12);
      Resizable = false;

      m_pieces = new DropDown { ToolTip = LOC.STR("Text piece") };
      // The piece list does not go through Edit: a new selection reloads the controls. It is
      // skipped during FillPieces, which calls ShowPiece itself once the list is rebuilt.
      m_pieces.SelectedIndexChanged += (sender, e) => { if (!m_updating) ShowPiece(); };

      m_show = new CheckBox { Text = LOC.STR("Show") };
      m_show.CheckedChanged += (sender, e) => Edit(item =>
      {
        // Checked is a nullable bool, and null counts as unchecked. For the height piece, the
        // value is also kept in m_showHeight, because ShowPiece and OnOk read it from there.
        item.Show = m_show.Checked ?? false;
        if (item.Kind == ViewportTextKind.Height)
          m_showHeight = item.Show;
      });

      m_position = new DropDown { ToolTip = LOC.STR("Position") };
      foreach (var position in ViewportTextSettings.PositionOrder)
        m_position.Items.Add(ViewportTextSettings.DisplayName(position));
      m_position.SelectedIndexChanged += (sender, e) => Edit(item =>
      {
        // SelectedIndex is -1 when ShowPiece clears the list, for no piece or for a position
        // missing from PositionOrder, so this check keeps -1 from being used as an index.
        if (m_position.SelectedIndex >= 0)
          item.Position = ViewportTextSettings.PositionOrder[m_position.SelectedIndex];
      });

      m_sameLine = new CheckBox { Text = LOC.STR("Same line as the piece before") };
      m_sameLine.CheckedChanged += (sender, e) => Edit(item => item.SameLine = m_sameLine.Checked ?? false);

      m_size = new NumericStepper
      {
        MinValue = ViewportTextSettings.MinSize,
        MaxValue = ViewportTextSettings.MaxSize,
        DecimalPlaces = 0,
        Increment = 1,
        Width = 60,
        ToolTip = LOC.STR("Text size")
      };
      // The stepper gives a double, which is rounded half to even: 12.5 becomes 12, and 13.5
      // becomes 14.
      m_size.ValueChanged += (sender, e) => Edit(item => item.Size = (int)Math.Round(m_size.Value));

      var colorButton = new Button { Text = LOC.STR("Color…"), ToolTip = LOC.STR("Text color") };
      colorButton.Click += (sender, e) => Edit(item =>
      {
        // The piece stores its color as an ARGB int, which is converted for the color dialog and
        // back. A cancelled dialog leaves the color unchanged.
        var color = System.Drawing.Color.FromArgb(item.Color);
        if (Dialogs.ShowColorDialog(ref color))
          item.Color = color.ToArgb();
      });

      var addButton = new Button { Text = LOC.STR("Add Custom Text…") };
      addButton.Click += (sender, e) => OnAddCustom();
      m_editButton = new Button { Text = LOC.STR("Edit Text…") };
      m_editButton.Click += (sender, e) => OnEditCustom();
      m_removeButton = new Button { Text = LOC.STR("Remove") };
      m_removeButton.Click += (sender, e) => Edit(item =>
      {
        // FillPieces clamps the old index, so removing the last of three pieces (index 2) selects
        // index 1. Removing the only piece leaves nothing selected.
        m_settings.Items.Remove(item);
        FillPieces(m_pieces.SelectedIndex);
      });

      m_makeDefault = new CheckBox { Text = LOC.STR("Use for new viewports in this document") };

      var okButton = new Button { Text = LOC.STR("OK") };
      okButton.Click += (sender, e) => OnOk();
      var cancelButton = new Button { Text = LOC.STR("Cancel") };
      cancelButton.Click += (sender, e) => Close(false);
      // Enter then acts as OK and Esc as Cancel, so every way of closing goes through these two
      // handlers.
      DefaultButton = okButton;
      AbortButton = cancelButton;

      var layout = new DynamicLayout { DefaultSpacing = new Size(8, 8) };
      layout.AddRow(new Label { Text = LOC.STR("Text piece:"), VerticalAlignment = VerticalAlignment.Center }, m_pieces);
      layout.AddRow(null, m_show);
      layout.AddRow(new Label { Text = LOC.STR("Position:"), VerticalAlignment = VerticalAlignment.Center }, m_position);
      layout.AddRow(null, m_sameLine);
      layout.AddRow(new Label { Text = LOC.STR("Size:"), VerticalAlignment = VerticalAlignment.Center }, m_size);
      layout.AddRow(null, colorButton);
      layout.AddSeparateRow(addButton, m_editButton, m_removeButton, null);
      layout.AddRow(m_makeDefault);
      layout.AddSeparateRow(null, okButton, cancelButton);
      Content = layout;

      // Fills the list and selects the first piece, or nothing when there are no pieces.
      FillPieces(0);
    }

    private ViewportTextItem Selected
    {
      get
      {
        int index = m_pieces.SelectedIndex;
        // Returns null for -1 and for any index beyond the current item count, so Edit and
        // ShowPiece work with no piece selected.
        return index >= 0 && index < m_settings.Items.Count ? m_settings.Items[index] : null;
      }
    }

    // Changes the selected piece, unless the controls are being filled from it.
    private void Edit(Action<ViewportTextItem> change)
    {
      var item = Selected;
      if (!m_updating && item != null)
        change(item);
    }

    private void FillPieces(int select)
    {
      m_updating = true;
      m_pieces.Items.Clear();
      foreach (var item in m_settings.Items)
        m_pieces.Items.Add(ViewportTextSettings.DisplayName(item));
      // Clamps into the item range: 5 with three items gives 2, -1 gives 0, and an empty list
      // gives -1.
      m_pieces.SelectedIndex = Math.Min(Math.Max(select, 0), m_settings.Items.Count - 1);
      m_updating = false;
      ShowPiece();
    }

    private void ShowPiece()
    {
      var item = Selected;
      m_updating = true;
      // The finally block clears m_updating even if a setter throws. Otherwise Edit would ignore
      // every later change without any error.
      try
      {
        // For the height piece, the checkbox shows m_showHeight rather than the item's own Show.
        m_show.Checked = item != null && (item.Kind == ViewportTextKind.Height ? m_showHeight : item.Show);
        m_position.SelectedIndex = item == null ? -1 : Array.IndexOf(ViewportTextSettings.PositionOrder, item.Position);
        m_sameLine.Checked = item?.SameLine ?? false;
        m_size.Value = item?.Size ?? ViewportTextSettings.DefaultSize;
        // Only custom pieces can be edited or removed. With no piece, both buttons are disabled.
        bool custom = item?.Kind == ViewportTextKind.Custom;
        m_editButton.Enabled = custom;
        m_removeButton.Enabled = custom;
      }
      finally
      {
        m_updating = false;
      }
    }

    private void OnAddCustom()
    {
      string text = new CustomTextDialog(m_watched, "").ShowModal(this);
      // A null answer is taken as cancelled and adds nothing.
      if (text == null)
        return;
      m_settings.Items.Add(new ViewportTextItem { Kind = ViewportTextKind.Custom, Show = true, Position = ViewportTextPosition.TopLeft, Text = text });
      // Selects the newly appended piece, which is the last in the list.
      FillPieces(m_settings.Items.Count - 1);
    }

    private void OnEditCustom()
    {
      var item = Selected;
      if (item?.Kind != ViewportTextKind.Custom)
        return;
      string text = new CustomTextDialog(m_watched, item.Text).ShowModal(this);
      if (text == null)
        return;
      item.Text = text;
      // Rebuilds the list so the names are taken again from the items, and keeps the same piece
      // selected.
      FillPieces(m_pieces.SelectedIndex);
    }

    private void OnOk()
    {
      m_settings.Normalize();
      m_watched.SetTextSettings(m_settings);
      // The viewport's height toggle is set only when it differs from the value the viewport
      // reports.
      if (m_showHeight != m_watched.GetShowHeight())
        m_watched.SetShowHeight(m_showHeight);
      // Checked is nullable, so only an explicit true counts. The default goes to the view's
      // document, or to the active document when the viewport has no view.
      if (m_makeDefault.Checked == true)
        ViewportTextDefaults.Set(m_watched.GetView()?.Document ?? RhinoDoc.ActiveDoc, m_settings);
      Close(true);
    }
  }
}
