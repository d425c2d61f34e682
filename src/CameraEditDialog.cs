using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;

namespace CameraTools
{
  /// <summary>
  /// Modal dialog for adding or editing a camera: manufacturer, name, gate width and height.
  /// ShowModal returns the camera to add, the values to edit with, or null when dismissed.
  /// The dialog's Camera is only a template for what to save; pass a camera as the template
  /// to pre-fill the fields, which is how "Edit…" works.
  /// </summary>
  class CameraEditDialog : Dialog<Camera>
  {
    readonly TextBox m_manufacturer;
    readonly TextBox m_name;
    readonly TextBox m_width;
    readonly TextBox m_height;
    readonly Label m_error;

    /// <param name="template">A camera whose manufacturer, and when editing name and sizes, to pre-fill.</param>
    /// <param name="editing">"Edit Camera" when true, "Add Camera" otherwise.</param>
    public CameraEditDialog(Camera template, bool editing)
    {
      Title = editing ? LOC.STR("Edit Camera") : LOC.STR("Add Camera");
      Resizable = false;
      Padding = new Padding(10);

      // Defaulting to the template's manufacturer keeps a run of additions in one brand.
      m_manufacturer = new TextBox { Text = template?.Manufacturer ?? Camera.GenericManufacturer };
      m_name = new TextBox();
      m_width = new TextBox();
      m_height = new TextBox();
      // e.g. manufacturer and name all filled, but the sizes missing or not a number.
      m_error = new Label { TextColor = Colors.Red };

      m_width.PlaceholderText = "e.g. 24.89";
      m_height.PlaceholderText = "e.g. 18.66";

      if (editing && template != null)
      {
        m_name.Text = template.Name;
        // Extra digits keep a round trip exact instead of drifting a decimal place.
        m_width.Text = template.GateWidth.ToString("0.00###");
        m_height.Text = template.GateHeight.ToString("0.00###");
      }

      var okButton = new Button { Text = LOC.STR("OK") };
      okButton.Click += (sender, e) => OnOk();
      var cancelButton = new Button { Text = LOC.STR("Cancel") };
      cancelButton.Click += (sender, e) => Close(null);
      DefaultButton = okButton;
      AbortButton = cancelButton;

      var layout = new DynamicLayout { DefaultSpacing = new Size(6, 6) };
      layout.AddRow(new Label { Text = LOC.STR("Manufacturer:") }, m_manufacturer);
      layout.AddRow(new Label { Text = LOC.STR("Camera name:") }, m_name);
      layout.AddRow(new Label { Text = LOC.STR("Gate width (mm):") }, m_width);
      layout.AddRow(new Label { Text = LOC.STR("Gate height (mm):") }, m_height);
      layout.AddRow(null, m_error);
      layout.AddSeparateRow(null, okButton, cancelButton);
      Content = layout;
    }

    /// <summary>
    /// Accepts a non-empty name and two positive gate dimensions.
    /// Anything else shows what's wrong instead of closing.
    /// </summary>
    void OnOk()
    {
      // Only the name is required. The manufacturer may be left blank.
      if (string.IsNullOrWhiteSpace(m_name.Text))
      {
        m_error.Text = LOC.STR("Enter a camera name.");
        return;
      }
      // Zero, negative and unparseable values are all rejected. A gate size has to be positive.
      if (!NumberText.TryParse(m_width.Text, out double width) || width <= 0)
      {
        m_error.Text = LOC.STR("Enter a gate width in mm.");
        return;
      }
      if (!NumberText.TryParse(m_height.Text, out double height) || height <= 0)
      {
        m_error.Text = LOC.STR("Enter a gate height in mm.");
        return;
      }
      // Sizes are rounded to 3 decimals, so 24.8926 is stored as 24.893. The new camera is never
      // the default. When editing, only its values are used.
      Close(new Camera(Math.Round(width, 3), Math.Round(height, 3), m_manufacturer.Text, m_name.Text, false));
    }
  }
}
