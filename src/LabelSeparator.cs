/*
 * Wraps a Label and a Divider in a horizontal stack, so that Text and Color read and write
 * straight through to those two controls, with the divider stretched to fill the width the label
 * leaves.
 */
using Eto.Forms;
using Rhino.Runtime;
using Rhino.UI.Controls;

namespace CameraTools
{
    /// <summary>
    /// A label with a horizontal rule to its right, used to break a dialog into sections.
    /// </summary>
    class LabelSeparator : Panel
    {
        readonly Label m_label;
        readonly Divider m_divider;

        public string Text
        {
            get => m_label.Text;
            set => m_label.Text = value;
        }

        public Eto.Drawing.Color Color
        {
            get => m_divider.Color;
            set => m_divider.Color = value;
        }

        public LabelSeparator()
        {
            m_label = new Label();
            m_divider = new Divider();

            // On macOS the divider starts dark gray; elsewhere it keeps the Divider's own colour
            // until Color is set.
            if (HostUtils.RunningOnOSX)
                m_divider.Color = Eto.Drawing.Colors.DarkGray;

            Content = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Center,
                Spacing = 2,
                Items =
                {
                    m_label,
                    new StackLayoutItem(m_divider, true)
                }
            };
        }
    }
}
