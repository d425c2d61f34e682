/*
 * Builds one row per reticle, pairing a colour swatch with either a check box or a radio button,
 * and remembers which control stands for which reticle. Clicking the action button gathers the
 * ticked reticles into Selected and closes the dialog; the caller reads Selected and TurnOff once
 * it returns. Cancel, or the abort key, closes with false and Enter runs the action. The Solo Off
 * button is added only when offerOff is set, and it closes with true and TurnOff set.
 */
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;

namespace CameraTools
{
    /// <summary>
    /// Lists a viewport's reticles and lets the user choose which to work with. With
    /// <c>multiple</c> ticked reticles are returned, otherwise one. Answers <c>true</c> when
    /// they choose the action (or Solo Off, when offered) and <c>false</c> when they cancel or
    /// choose none where none isn't allowed.
    /// </summary>
    class ReticleListDialog : Dialog<bool>
    {
        public List<Reticle> Selected { get; }
        /// <summary>
        /// Only one of these two lists is filled, depending on multiple, so the action handler can
        /// read both without checking which.
        /// </summary>
        readonly List<KeyValuePair<CheckBox, Reticle>> m_checks;
        readonly List<KeyValuePair<RadioButton, Reticle>> m_radios;

        public ReticleListDialog(string title, string message, string actionText,
            List<Reticle> reticles, WatchedViewport watched, bool multiple, Reticle preselect,
            bool offerOff, ICollection<Reticle> preticked = null, bool allowNone = false)
        {
            Selected = new List<Reticle>();
            m_checks = new List<KeyValuePair<CheckBox, Reticle>>();
            m_radios = new List<KeyValuePair<RadioButton, Reticle>>();

            Title = title;
            Padding = new Padding(12);

            var list = new StackLayout { Orientation = Orientation.Vertical, Spacing = 6 };
            RadioButton first = null;
            foreach (Reticle reticle in reticles)
            {
                // The camera gate row shows the viewport's effective gate aspect rather than the
                // reticle's own; an aspect of 1.7777 reads "1.78 : 1".
                string label = reticle.GetIsCameraGate()
                    ? string.Format(LOC.STR("Camera gate ({0:0.00} : 1)"), watched.GetEffectiveGateAspect())
                    : string.Format("{0:0.00} : 1", reticle.GetAspect());

                Control picker;
                if (multiple)
                {
                    var checkBox = new CheckBox
                    {
                        Text = label,
                        Checked = reticle == preselect || (preticked != null && preticked.Contains(reticle)),
                    };
                    m_checks.Add(new KeyValuePair<CheckBox, Reticle>(checkBox, reticle));
                    picker = checkBox;
                }
                else
                {
                    // Every radio after the first is made with the first as its controller, which
                    // puts them all in one group, so ticking one unticks the others.
                    var radio = first == null ? new RadioButton { Text = label } : new RadioButton(first) { Text = label };
                    if (first == null)
                        first = radio;
                    radio.Checked = reticle == preselect;
                    m_radios.Add(new KeyValuePair<RadioButton, Reticle>(radio, reticle));
                    picker = radio;
                }

                list.Items.Add(new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Spacing = 8,
                    Items =
                    {
                        new ImageView { Image = MakeSwatch(reticle.GetReticleEtoColor()) },
                        picker
                    }
                });
            }

            // Without a preselection the first radio is ticked, so a single choice starts with an
            // answer; check boxes start ticked only where preselect or preticked names them.
            if (!multiple && preselect == null && m_radios.Count > 0)
                m_radios[0].Key.Checked = true;

            var action = new Button { Text = actionText };
            action.Click += (sender, e) =>
            {
                Selected.Clear();
                foreach (var kvp in m_checks)
                    if (kvp.Key.Checked == true)
                        Selected.Add(kvp.Value);
                foreach (var kvp in m_radios)
                    if (kvp.Key.Checked == true)
                        Selected.Add(kvp.Value);
                // With nothing ticked and allowNone false this closes with false, so the caller
                // treats an empty choice like a cancel.
                Close(allowNone || Selected.Count > 0);
            };

            var cancel = new Button { Text = LOC.STR("Cancel") };
            cancel.Click += (sender, e) => Close(false);

            DefaultButton = action;
            AbortButton = cancel;

            var footer = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6 };
            if (offerOff)
            {
                var off = new Button { Text = LOC.STR("Solo Off") };
                off.Click += (sender, e) =>
                {
                    // TurnOff lets the caller tell this true apart from the action button's true.
                    TurnOff = true;
                    Close(true);
                };
                footer.Items.Add(off);
            }
            footer.Items.Add(action);
            footer.Items.Add(cancel);

            Content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 12,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new Label { Text = message, Wrap = WrapMode.Word },
                    list,
                    new StackLayoutItem(footer, HorizontalAlignment.Right)
                }
            };

            Width = 380;
            Resizable = true;
        }

        public bool TurnOff { get; private set; }

        /// <summary>
        /// Fills a 22 by 14 swatch and outlines it in black; the outline runs to 21 and 13 so its
        /// right and bottom edges stay inside the bitmap.
        /// </summary>
        static Bitmap MakeSwatch(Color color)
        {
            var bmp = new Bitmap(22, 14, PixelFormat.Format32bppRgba);
            using (var g = new Graphics(bmp))
            {
                g.FillRectangle(color, 0, 0, 22, 14);
                g.DrawRectangle(Colors.Black, 0, 0, 21, 13);
            }
            return bmp;
        }
    }
}
