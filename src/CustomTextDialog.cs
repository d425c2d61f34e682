/*
 * Edits a viewport's custom text and returns it on OK, or null on Cancel. The fx and symbol
 * buttons open context menus whose items write their token over the text box's current selection.
 * Every edit, typed or inserted, re-resolves the whole text through CustomText.Resolve. It
 * resolves against the watched viewport's document, or the active document when no view is found,
 * and the result is shown in the preview label.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace CameraTools
{
  /// <summary>
  /// Editor for a viewport's custom text. A multi-line box with a button that lists the
  /// live camera values and the document's user-text fields as fx, another for symbols,
  /// and a preview that resolves the camera ones.
  /// </summary>
  internal class CustomTextDialog : Dialog<string>
  {
    /// <summary>
    /// Supplies the view whose document is used for resolving text and listing user-text keys.
    /// </summary>
    private readonly WatchedViewport m_watched;
    private readonly TextArea m_text;
    private readonly Label m_preview;

    /// <summary>
    /// The first symbol is the symbol button's initial label, and the label then follows the last
    /// symbol picked.
    /// </summary>
    private static readonly string[] s_symbols = new[] { "°", "R", "Ø", "±", "²", "³" };

    public CustomTextDialog(WatchedViewport watched, string text)
    {
      m_watched = watched;

      Title = LOC.STR("Viewport Text");
      Resizable = true;
      Padding = new Padding(10);
      MinimumSize = new Size(460, 340);

      m_text = new TextArea { Text = text ?? "", AcceptsReturn = true, Wrap = true, Height = 110 };
      m_text.TextChanged += (sender, e) => UpdatePreview();

      // Insert a variable, or copy one in from Rhino's Text command (a %<...>% field).
      var fxButton = new Button
      {
        Image = MakeFxIcon(),
        MinimumSize = Size.Empty,
        Width = 36,
        ToolTip = LOC.STR("Insert a camera value or a Rhino text field"),
      };
      fxButton.Click += (sender, e) => ShowFieldMenu(fxButton);

      var symbolButton = new Button
      {
        Text = s_symbols[0] + "  ▾",
        MinimumSize = Size.Empty,
        Width = 52,
        ToolTip = LOC.STR("Insert a symbol"),
      };
      symbolButton.Click += (sender, e) =>
      {
        var menu = new ContextMenu();
        foreach (var s in s_symbols)
        {
          var chosen = s;
          var item = new ButtonMenuItem { Text = s };
          // Picking a symbol relabels the button with that choice as well as inserting it.
          item.Click += (s2, a) => { symbolButton.Text = chosen + "  ▾"; Insert(chosen); };
          menu.Items.Add(item);
        }
        menu.Show(symbolButton);
      };

      m_preview = new Label { Wrap = WrapMode.Word };

      var tip = new Label
      {
        Text = LOC.STR("Tips: type [[1/2]] for a stacked fraction (drawn as ¹⁄₂). Any field from Rhino's Text command works: in the Text command, use fx to insert a field, then copy the %<...>% text it adds and paste it here."),
        Wrap = WrapMode.Word,
        TextColor = Colors.Gray,
      };

      var ok = new Button { Text = LOC.STR("OK") };
      // OK never returns null, so empty text stays distinguishable from Cancel, which closes with
      // null.
      ok.Click += (sender, e) => Close(m_text.Text ?? "");
      var cancel = new Button { Text = LOC.STR("Cancel") };
      cancel.Click += (sender, e) => Close(null);
      AbortButton = cancel;

      var layout = new DynamicLayout { DefaultSpacing = new Size(6, 8) };
      layout.AddSeparateRow(fxButton, symbolButton, null);
      // The text area is the only row given extra vertical space when the dialog is resized.
      layout.Add(m_text, null, true);
      layout.AddRow(new Label { Text = LOC.STR("Preview:") });
      layout.AddRow(m_preview);
      layout.AddRow(tip);
      // The leading null fills the row's left side, pushing OK and Cancel to the right.
      layout.AddSeparateRow(null, ok, cancel);
      Content = layout;

      // Shows a preview for the text passed in before any edit is made.
      UpdatePreview();
    }

    /// <summary>
    /// Menu of fields to insert: the camera's live values, then the document's user-text
    /// fields (the same strings the Text command's fx list shows).
    /// </summary>
    private void ShowFieldMenu(Control relativeTo)
    {
      var menu = new ContextMenu();

      var docView = m_watched.GetView();
      var doc = docView?.Document ?? RhinoDoc.ActiveDoc;

      var cameraMenu = new ButtonMenuItem { Text = LOC.STR("Camera") };
      // Each placeholder entry is read as a pair: the token to insert, then a description shown
      // beside it in the menu.
      foreach (var pair in CustomText.Placeholders)
      {
        var token = pair[0];
        var child = new ButtonMenuItem { Text = token + "    " + pair[1] };
        child.Click += (s2, a) => Insert(token);
        cameraMenu.Items.Add(child);
      }
      menu.Items.Add(cameraMenu);

      var docMenu = new ButtonMenuItem { Text = LOC.STR("Document user text") };
      int count = 0;
      if (doc != null)
      {
        for (int i = 0; i < doc.Strings.Count; i++)
        {
          var key = doc.Strings.GetKey(i);
          // Keys that are empty or start with "." are not offered.
          if (string.IsNullOrEmpty(key) || key.StartsWith(".")) continue;

          var child = new ButtonMenuItem { Text = key };
          child.Click += (s, a) =>
            Insert("%<DocumentText(\"" + key + "\")>%");
          docMenu.Items.Add(child);
          count++;
        }
      }
      // With no listed keys, a disabled item keeps the submenu from being empty.
      if (count == 0)
        docMenu.Items.Add(new ButtonMenuItem { Text = LOC.STR("(no document user text in this file)"), Enabled = false });
      menu.Items.Add(docMenu);

      var typed = new ButtonMenuItem { Text = LOC.STR("Other field (type the key)…") };
      // Inserts a field with a literal Key for the user to overwrite with their own key.
      typed.Click += (s, a) => Insert("%<DocumentText(\"Key\")>%");
      menu.Items.Add(typed);

      menu.Show(relativeTo);
    }

    /// <summary>
    /// A small picture of a serif "fx" for the insert button.
    /// </summary>
    private static Bitmap MakeFxIcon()
    {
      var bmp = new Bitmap(22, 18, PixelFormat.Format32bppRgba);
      using (var g = new Graphics(bmp))
      {
        g.AntiAlias = true;
        var font = Fonts.Serif(11f, FontStyle.Bold | FontStyle.Italic);
        g.DrawText(font, Colors.Black, 2f, 0f, "fx");
      }
      return bmp;
    }

    private void Insert(string text)
    {
      // Focusing first makes SelectedText replace the current selection or caret position in the
      // text box.
      m_text.Focus();
      m_text.SelectedText = text;
      UpdatePreview();
    }

    private void UpdatePreview()
    {
      var view = m_watched.GetView();
      var doc = view?.Document ?? RhinoDoc.ActiveDoc;
      var resolved = CustomText.Resolve(m_text.Text ?? "", m_watched, doc);
      // Text that resolves to nothing shows a placeholder message instead of a blank label.
      m_preview.Text = string.IsNullOrEmpty(resolved) ? LOC.STR("(nothing yet)") : resolved;
    }
  }
}
