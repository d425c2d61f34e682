using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Rhino;

namespace CameraTools
{
    /// <summary>
    /// All of the Camera Tools settings of a document: the settings of each viewport and the
    /// document's default viewport text, stored as XML under a root element named
    /// <c>CameraTools</c>.
    /// </summary>
    [XmlRoot("CameraTools")]
    public class CameraToolsDocumentData
    {
        [XmlAttribute("Version")]
        public int Version { get; set; } = 1;

        [XmlElement("Viewport")]
        public List<ViewportSettings> Viewports { get; set; } = new List<ViewportSettings>();

        /// <summary>
        /// The document's text settings for new viewports; <c>null</c> where it has none.
        /// </summary>
        public ViewportTextSettings DefaultText { get; set; }

        /// <summary>
        /// The settings as XML, without an XML declaration or namespaces.
        /// </summary>
        public string ToXml()
        {
            var serializer = new XmlSerializer(typeof(CameraToolsDocumentData));
            var settings = new XmlWriterSettings
            {
                Indent = false,
                OmitXmlDeclaration = true,
                Encoding = new System.Text.UTF8Encoding(false)
            };
            var namespaces = new XmlSerializerNamespaces();
            // An empty prefix mapped to an empty namespace stops the serializer writing its
            // standard xsi and xsd namespace declarations.
            namespaces.Add("", "");

            // The XmlWriter is disposed before the StringWriter, and Flush makes sure everything
            // is in the string before it's read.
            using (var writer = new StringWriter())
            using (var xml = XmlWriter.Create(writer, settings))
            {
                serializer.Serialize(xml, this, namespaces);
                xml.Flush();
                return writer.ToString();
            }
        }

        /// <summary>The opposite of <see cref="ToXml"/>, or `null` for empty or bad data.</summary>
        public static CameraToolsDocumentData FromXml(string xml)
        {
            // Empty or whitespace data is answered with null without calling the serializer.
            if (string.IsNullOrWhiteSpace(xml))
                return null;
            try
            {
                var serializer = new XmlSerializer(typeof(CameraToolsDocumentData));
                using (var reader = new StringReader(xml))
                    return serializer.Deserialize(reader) as CameraToolsDocumentData;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// One viewport's settings. Anything missing from a file keeps the default given here.
    /// </summary>
    public class ViewportSettings
    {
        /// <summary>
        /// The id ties these settings to a viewport; the name is kept alongside it.
        /// </summary>
        public Guid ViewportId { get; set; }

        public string ViewportName { get; set; }

        public Camera Camera { get; set; }
        public double LensLength { get; set; }
        public bool Anamorphic { get; set; }
        /// <summary>
        /// These property initializers are what a viewport gets when its file leaves the element
        /// out, since the serializer sets only what it reads.
        /// </summary>
        public bool Drawing { get; set; } = true;

        /// <summary>
        /// The anamorphic squeeze factor; 2 by default.
        /// </summary>
        public double AnamorphicSqueeze { get; set; } = 2.0;
        public bool CommonHeadroom { get; set; }
        public bool ShowText { get; set; } = true;

        /// <summary>
        /// Whether the camera's height is drawn on the viewport; off by default.
        /// </summary>
        public bool ShowHeight { get; set; }

        /// <summary>
        /// The viewport's text settings; <c>null</c> where a file has none.
        /// </summary>
        public ViewportTextSettings Text { get; set; }


        [XmlElement("Reticle")]
        public List<ReticleSettings> Reticles { get; set; } = new List<ReticleSettings>();

        /// <summary>
        /// The camera gate reticle's settings; <c>null</c> where a file has none.
        /// </summary>
        public ReticleSettings Gate { get; set; }
    }

    /// <summary>
    /// One reticle's settings, per the <c>Reticle</c> properties of the same names.
    /// </summary>
    public class ReticleSettings
    {
        public float Aspect { get; set; }

        // Line weight; 1 by default.
        public int LineWeight { get; set; } = 1;
        public int Color { get; set; }
        public bool Visible { get; set; } = true;
        public bool Matte { get; set; }
        public int MatteColor { get; set; }
        public bool CenterMark { get; set; }
        /// <summary>
        /// DefaultValue(false) tells XmlSerializer to leave Thirds out of the XML while it's false.
        /// </summary>
        [System.ComponentModel.DefaultValue(false)]
        public bool Thirds { get; set; }
        public int ThirdsMarkers { get; set; }

        /// <summary>
        /// How much of the frame the reticle covers, in percent; 100 by default.
        /// </summary>
        public double SafeFrameCoverage { get; set; } = 100;

        /// <summary>
        /// Whether the reticle's aspect label is drawn; off by default.
        /// </summary>
        public bool ShowAspectLabel { get; set; }
    }

    /// <summary>
    /// One piece of the text a viewport shows: what it is, whether and where it's drawn, and
    /// how it looks; see <see cref="ViewportTextSettings"/>. A `Custom` piece shows its own
    /// <see cref="Text"/>.
    /// </summary>
    public class ViewportTextItem
    {
        [XmlAttribute("Kind")]
        public ViewportTextKind Kind { get; set; }

        [XmlAttribute("Show")]
        public bool Show { get; set; }

        /// <summary>
        /// Where the piece is drawn in the viewport.
        /// </summary>
        [XmlAttribute("Position")]
        public ViewportTextPosition Position { get; set; }

        /// <summary>
        /// Whether the piece carries on the line of the piece before it in the same position.
        /// </summary>
        [XmlAttribute("SameLine")]
        public bool SameLine { get; set; }

        /// <summary>
        /// A piece read without a Size attribute keeps ViewportTextSettings.DefaultSize.
        /// </summary>
        [XmlAttribute("Size")]
        public int Size { get; set; } = ViewportTextSettings.DefaultSize;

        /// <summary>
        /// A piece without a Color attribute starts red; a stored 0 is also turned into red by
        /// Normalize.
        /// </summary>
        [XmlAttribute("Color")]
        public int Color { get; set; } = ViewportTextSettings.DefaultColor;

        /// <summary>
        /// The text of a `Custom` piece.
        /// </summary>
        [XmlElement("Text")]
        public string Text { get; set; }

        /// <summary>
        /// The font the piece is drawn in.
        /// </summary>
        [XmlAttribute("Font")]
        public string FontFace { get; set; }

        [XmlAttribute("Bold")]
        public bool Bold { get; set; }

        [XmlAttribute("Underline")]
        public bool Underline { get; set; }

        /// <summary>
        /// A copy of every setting here, so that what's in a dialog's list can be
        /// edited without what's in the document until the dialog closes with OK.
        /// </summary>
        public ViewportTextItem Clone()
        {
            // Every field is a value type or a string, so this copy shares nothing that an edit
            // could change in the original.
            return new ViewportTextItem
            {
                Kind = Kind,
                Show = Show,
                Position = Position,
                SameLine = SameLine,
                Size = Size,
                Color = Color,
                Text = Text,
                FontFace = FontFace,
                Bold = Bold,
                Underline = Underline
            };
        }
    }
}
