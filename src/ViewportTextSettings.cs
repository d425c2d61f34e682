using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CameraTools
{
    /// <summary>
    /// What text a viewport shows and where: a list of pieces, each with its kind, position,
    /// size, colour and style, along with the padding from the viewport's edge, the separator
    /// between pieces on one line and the text's font.
    /// </summary>
    public class ViewportTextSettings
    {
        public const int DefaultSize = 18;
        public const int MinSize = 8;
        public const int MaxSize = 72;
        public const int MaxPadding = 200;

        /// <summary>
        /// A type face every computer has.
        /// </summary>
        public const string DefaultFont = "Arial";

        /// <summary>
        /// Red as a packed ARGB value: the factory colour of the text, and what a piece without
        /// a colour is given.
        /// </summary>
        public static readonly int DefaultColor = System.Drawing.Color.Red.ToArgb();
        [XmlElement("Item")]
        public List<ViewportTextItem> Items { get; set; } = new List<ViewportTextItem>();

        // The text's own size; each piece has a size of its own too.
        public int Size { get; set; } = DefaultSize;

        // How far the text is kept from the edge of the viewport, and what joins pieces
        // on the same line.
        public int Padding { get; set; } = 12;
        public string Separator { get; set; } = " - ";
        public string FontFace { get; set; } = DefaultFont;

        // The style a piece without a font of its own is given by Normalize.
        public bool Bold { get; set; }
        public bool Underline { get; set; }

        /// <summary>
        /// One colour for all of the pieces, as older files stored it; Normalize gives it to
        /// every piece and then clears it.
        /// </summary>
        [XmlElement("Color")]
        public int LegacyColor { get; set; }

        /// <summary>
        /// The positions text can be drawn at, in order.
        /// </summary>
        public static readonly ViewportTextPosition[] PositionOrder = new ViewportTextPosition[]
        {
            ViewportTextPosition.TopLeft,
            ViewportTextPosition.TopLeftBelowTitle,
            ViewportTextPosition.TopCenter,
            ViewportTextPosition.TopRight,
            ViewportTextPosition.BottomLeft,
            ViewportTextPosition.BottomCenter,
            ViewportTextPosition.BottomRight
        };

        /// <summary>
        /// The factory text: the camera make and model hidden below the title, the lens length
        /// and type shown along the bottom left, the lens multiplier hidden, the camera's height
        /// at the bottom right and the camera locks in orange at the top right.
        /// </summary>
        public static ViewportTextSettings CreateDefault()
        {
            return new ViewportTextSettings
            {
                Items =
                {
                    new ViewportTextItem { Kind = ViewportTextKind.CameraManufacturer, Show = false, Position = ViewportTextPosition.TopLeftBelowTitle },
                    new ViewportTextItem { Kind = ViewportTextKind.CameraModel, Show = false, Position = ViewportTextPosition.TopLeftBelowTitle, SameLine = true },
                    new ViewportTextItem { Kind = ViewportTextKind.Lens, Show = true, Position = ViewportTextPosition.BottomLeft },
                    new ViewportTextItem { Kind = ViewportTextKind.LensType, Show = true, Position = ViewportTextPosition.BottomLeft, SameLine = true },
                    new ViewportTextItem { Kind = ViewportTextKind.LensMultiplier, Show = false, Position = ViewportTextPosition.BottomLeft },
                    new ViewportTextItem { Kind = ViewportTextKind.Height, Show = true, Position = ViewportTextPosition.BottomRight },
                    new ViewportTextItem { Kind = ViewportTextKind.CameraLock, Show = true, Position = ViewportTextPosition.TopRight, Color = System.Drawing.Color.FromArgb(255, 160, 0).ToArgb() }
                }
            };
        }

        /// <summary>
        /// Drops empty, kindless and duplicate pieces, adds a default piece for every kind that's
        /// missing, applies a legacy colour, fills in unset colours and fonts, and keeps sizes
        /// and padding in range.
        /// </summary>
        public void Normalize()
        {
            // Pieces of no kind go, and every kind but `Custom` is kept once only.
            var seen = new HashSet<ViewportTextKind>();
            // seen.Add answers false for a kind already seen, so the first piece of each kind
            // stays and later ones go; Custom pieces are never added to seen, so any number of
            // them stay.
            Items.RemoveAll(item => item == null
                || item.Kind == ViewportTextKind.None
                || (item.Kind != ViewportTextKind.Custom && !seen.Add(item.Kind)));

            // Every kind still missing gets its default piece.
            foreach (var def in CreateDefault().Items)
                if (!seen.Contains(def.Kind))
                    Items.Add(def);

            // The legacy colour overrides every piece's colour, including any a piece had of its
            // own, and is then cleared so it's applied only once.
            if (LegacyColor != 0)
            {
                foreach (var item in Items)
                    item.Color = LegacyColor;
                LegacyColor = 0;
            }
            // The text's font is fixed before the pieces are gone through, because a piece without
            // a font takes it.
            if (string.IsNullOrWhiteSpace(FontFace))
                FontFace = DefaultFont;
            foreach (var item in Items)
            {
                // Example: a piece size of 4 becomes 8 and one of 100 becomes 72.
                item.Size = Math.Max(MinSize, Math.Min(MaxSize, item.Size));
                if (item.Color == 0)
                    item.Color = DefaultColor;
                // A piece without a font takes the text's font and style.
                if (string.IsNullOrWhiteSpace(item.FontFace))
                {
                    item.FontFace = FontFace;
                    item.Bold = Bold;
                    item.Underline = Underline;
                }
            }
            Size = Math.Max(MinSize, Math.Min(MaxSize, Size));
            // Padding stays from 0 to 200; a negative value becomes 0.
            Padding = Math.Max(0, Math.Min(MaxPadding, Padding));
            // Only null becomes the default separator; an empty string is kept, joining pieces
            // with nothing.
            if (Separator == null)
                Separator = " - ";
            if (string.IsNullOrWhiteSpace(FontFace))
                FontFace = DefaultFont;
        }

        /// <summary>The first piece of a kind, or `null` when there isn't one.</summary>
        public ViewportTextItem Get(ViewportTextKind kind)
            => Items.Find(item => item.Kind == kind);

        /// <summary>
        /// A copy of all of it, <see cref="ViewportTextItem.Clone"/>'d, so that a
        /// dialog's list is a different list to the one in the viewport.
        /// </summary>
        public ViewportTextSettings Clone()
        {
            // LegacyColor is copied too, so a copy made before Normalize still applies the old
            // colour when normalized.
            var copy = new ViewportTextSettings
            {
                Size = Size,
                Padding = Padding,
                Separator = Separator,
                FontFace = FontFace,
                Bold = Bold,
                Underline = Underline,
                LegacyColor = LegacyColor
            };
            foreach (var item in Items)
                copy.Items.Add(item.Clone());
            return copy;
        }

        /// <summary>
        /// What a piece is called in a list: its own text, quoted and shortened, for a
        /// `Custom` one, and its kind's name for the rest.
        /// </summary>
        public static string DisplayName(ViewportTextItem item)
        {
            if (item.Kind != ViewportTextKind.Custom)
                return DisplayName(item.Kind);
            // Line breaks become spaces, so a piece of many lines shows on one line in a list.
            string text = (item.Text ?? "").Replace("\r", "").Replace("\n", " ");
            // Text over 28 characters is cut to 27 plus an ellipsis, so a shortened name is 28
            // characters long.
            if (text.Length > 28)
                text = text.Substring(0, 27) + "…";
            return "“" + text + "”";
        }

        /// <summary>
        /// What a kind of piece is called in a list.
        /// </summary>
        public static string DisplayName(ViewportTextKind kind)
        {
            switch (kind)
            {
                case ViewportTextKind.Aspect: return "Camera aspect";
                case ViewportTextKind.Lens: return "Lens length";
                case ViewportTextKind.LensMultiplier: return "Lens multiplier";
                case ViewportTextKind.LensType: return "Lens type";
                case ViewportTextKind.CameraManufacturer: return "Camera manufacturer";
                case ViewportTextKind.CameraModel: return "Camera model";
                case ViewportTextKind.Height: return "Camera height";
                case ViewportTextKind.CameraLock: return "Camera locks";
                // Custom and any kind not listed here, None included, are called Custom text.
                default: return "Custom text";
            }
        }

        /// <summary>What a position is called in a list.</summary>
        public static string DisplayName(ViewportTextPosition position)
        {
            switch (position)
            {
                case ViewportTextPosition.TopLeft: return "Top left";
                case ViewportTextPosition.TopLeftBelowTitle: return "Top left (below title)";
                case ViewportTextPosition.TopCenter: return "Top center";
                case ViewportTextPosition.TopRight: return "Top right";
                case ViewportTextPosition.BottomLeft: return "Bottom left";
                case ViewportTextPosition.BottomCenter: return "Bottom center";
                // Any position not listed, including an undefined value, is called Bottom right.
                default: return "Bottom right";
            }
        }

        /// <summary>Whether a position is along the top of the viewport.</summary>
        public static bool IsTop(ViewportTextPosition position)
            => position == ViewportTextPosition.TopLeft
            || position == ViewportTextPosition.TopLeftBelowTitle
            || position == ViewportTextPosition.TopCenter
            || position == ViewportTextPosition.TopRight;
    }
}
