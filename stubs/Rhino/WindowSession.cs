// Part of the Rhino stand-in: a modal window or the open panel shown as text. Its title, its
// labels, and a numbered list of the controls a user can act on; then typed lines act on them:
// N clicks or toggles control N, N=VALUE sets it, N! right-clicks it, N^C clicks a grid's column
// header. An empty line leaves the panel, or cancels a dialog as its AbortButton would.
using System.Globalization;
using Eto.Drawing;
using Eto.Forms;
using Rhino.Runtime;

namespace Rhino.Host;

internal class WindowSession
{
    private readonly Host m_host;
    private readonly Control m_root;
    private readonly string m_title;
    private readonly List<Control> m_controls = new List<Control>();

    internal WindowSession(Host host, Control root, string title)
    {
        m_host = host;
        m_root = root;
        m_title = title;
    }

    private Window Window => m_root as Window;
    private bool Closed => Window?.Handler is HandlerBag bag && bag.Closed;

    internal void Run()
    {
        Print();
        while (true)
        {
            string line = m_host.Ask(">")?.Trim();
            if (string.IsNullOrEmpty(line))
            {
                if (Window != null)
                    Abort();
                return;
            }
            Act(line);
            m_host.AfterLine();
            if (Closed)
                return;
            Print();
        }
    }

    private void Abort()
    {
        if (Window is Dialog dialog && dialog.AbortButton != null)
            dialog.AbortButton.PerformClick();
        if (!Closed)
            Window.Close();
    }

    private void Print()
    {
        TextWriter output = m_host.Output;
        output.WriteLine($"[{m_title}]");
        m_controls.Clear();
        IEnumerable<Control> children = m_root is Container container ? container.Children : Enumerable.Empty<Control>();
        foreach (Control control in children.Where(c => c.Visible))
        {
            string text = Describe(control);
            if (control is Label)
            {
                if (!string.IsNullOrEmpty(text))
                    output.WriteLine("   " + text);
                continue;
            }
            if (text == null)
                continue;
            m_controls.Add(control);
            output.WriteLine($"{m_controls.Count,2}. {text}{(control.Enabled ? "" : " (disabled)")}");
        }
    }

    // What a control shows, or null for one a user can't act on.
    private static string Describe(Control control)
    {
        switch (control)
        {
            case Label label:
                return label.Text;
            case Button button:
                return $"button \"{OneLine(Either(button.Text, button.ToolTip))}\"{(button.Image != null ? " (image)" : "")}";
            case CheckBox check:
                return $"[{(check.Checked == true ? "x" : " ")}] {Either(check.Text, check.ToolTip)}";
            case RadioButton radio:
                return $"({(radio.Checked ? "o" : " ")}) {radio.Text}";
            case TextBox box:
                return $"text {Either(box.ToolTip, box.PlaceholderText)} = \"{box.Text}\"";
            case TextArea area:
                return $"text area = \"{area.Text}\"";
            case NumericStepper stepper:
                return $"number {stepper.ToolTip} = {stepper.Value.ToString("0.###", CultureInfo.InvariantCulture)}";
            case DropDown dropDown:
                var items = (dropDown.DataStore ?? Enumerable.Empty<object>()).Select((item, i) =>
                    (i == dropDown.SelectedIndex ? "*" : "") + i + " " + ((item as IListItem)?.Text ?? item?.ToString()));
                return $"list {dropDown.ToolTip}: {string.Join(" | ", items)}";
            case GridView grid:
                var selected = grid.SelectedRows?.ToList() ?? new List<int>();
                var rows = (grid.DataStore ?? Enumerable.Empty<object>()).Select((item, i) =>
                    $"\n      {(selected.Contains(i) ? "*" : " ")}{i}: " + string.Join(" | ", grid.Columns.Select(column => (column.DataCell as TextBoxCell)?.Binding?.GetValue(item))));
                return "grid: " + string.Join(" | ", grid.Columns.Select(column => column.HeaderText)) + string.Concat(rows);
            case ImageView image when image.Properties.ContainsKey(Control.MouseDownEvent):
                return $"image \"{image.ToolTip}\"";
            default:
                return null;
        }
    }

    private static string Either(string text, string otherwise) => string.IsNullOrEmpty(text) ? otherwise : text;

    private static string OneLine(string text) => text?.Replace("\r", "").Replace("\n", " ");

    private void Act(string line)
    {
        int end = 0;
        while (end < line.Length && char.IsDigit(line[end]))
            end++;
        if (!int.TryParse(line.Substring(0, end), out int number) || number < 1 || number > m_controls.Count)
        {
            m_host.Output.WriteLine("Type a control's number: N, N=VALUE, N! or N^COLUMN.");
            return;
        }
        Control control = m_controls[number - 1];
        string rest = line.Substring(end);
        if (!control.Enabled)
            m_host.Output.WriteLine($"{number} is disabled.");
        else if (rest.StartsWith('='))
            SetValue(control, rest.Substring(1));
        else if (rest == "!")
            HeadlessPlatform.Raise(control, "OnMouseDown", new MouseEventArgs(MouseButtons.Alternate, Keys.None, PointF.Empty));
        else if (rest.StartsWith('^') && control is GridView header && int.TryParse(rest.Substring(1), out int column) && column >= 0 && column < header.Columns.Count)
            HeadlessPlatform.Raise(header, "OnColumnHeaderClick", new GridColumnEventArgs(header.Columns[column]));
        else if (rest.Length == 0)
            Click(control);
        else
            m_host.Output.WriteLine("Type N, N=VALUE, N! or N^COLUMN.");
    }

    private void Click(Control control)
    {
        switch (control)
        {
            case Button button:
                button.PerformClick();
                break;
            case CheckBox check:
                check.Checked = check.Checked != true;
                break;
            case RadioButton radio:
                // Radios made with the same controller are one group: one is checked at a time.
                static Control Group(RadioButton r) => (r.Handler as HandlerBag)?["Controller"] as Control ?? r;
                foreach (RadioButton other in m_controls.OfType<RadioButton>())
                    if (other != radio && Group(other) == Group(radio))
                        other.Checked = false;
                radio.Checked = true;
                break;
            case ImageView image:
                HeadlessPlatform.Raise(image, "OnMouseDown", new MouseEventArgs(MouseButtons.Primary, Keys.None, PointF.Empty));
                break;
            case GridView grid when grid.SelectedRow >= 0:
                HeadlessPlatform.Raise(grid, "OnCellDoubleClick", new GridCellMouseEventArgs(null, grid.SelectedRow, 0, grid.SelectedItem, MouseButtons.Primary, Keys.None, PointF.Empty));
                break;
            default:
                m_host.Output.WriteLine("Set its value with N=VALUE.");
                break;
        }
    }

    // Text as typed, then the box loses focus as when the user moves on; a number; a list's
    // index; a grid's rows (1,3).
    private void SetValue(Control control, string value)
    {
        switch (control)
        {
            case TextControl text when text is TextBox || text is TextArea:
                text.Text = value;
                HeadlessPlatform.Raise(text, "OnLostFocus", EventArgs.Empty);
                break;
            case NumericStepper stepper when double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number):
                stepper.Value = number;
                break;
            case DropDown dropDown when int.TryParse(value, out int index):
                dropDown.SelectedIndex = index;
                break;
            case GridView grid:
                grid.SelectedRows = value.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(r => int.TryParse(r.Trim(), out int row) ? row : -1).Where(row => row >= 0).ToList();
                break;
            default:
                m_host.Output.WriteLine("That value doesn't fit this control.");
                break;
        }
    }
}
