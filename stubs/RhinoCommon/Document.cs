// Stand-in for RhinoCommon's document (RhinoDoc, its view, object and string tables, the
// document events) and for the plug-in data that a saved file carries (Rhino.FileIO).
// Written from the plug-in's calls; the host program creates, opens and closes documents.
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public class RhinoDoc
    {
        private static uint s_nextSerialNumber = 1;
        private static readonly List<RhinoDoc> s_documents = new List<RhinoDoc>();

        internal RhinoDoc()
        {
            RuntimeSerialNumber = s_nextSerialNumber++;
            Views = new ViewTable();
            Objects = new ObjectTable();
            s_documents.Add(this);
        }

        public static RhinoDoc ActiveDoc { get; internal set; }

        public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber) =>
            s_documents.Find(doc => doc.RuntimeSerialNumber == serialNumber);

        public uint RuntimeSerialNumber { get; }
        public ViewTable Views { get; }
        public ObjectTable Objects { get; }
        public StringTable Strings { get; } = new StringTable();
        public string Name { get; internal set; } = "";
        public string Path { get; internal set; } = "";
        public string TemplateFileUsed { get; internal set; } = "";
        /// <summary>
        /// Fixed at millimetres here, and the next line fixes two decimals of display precision. In
        /// Rhino both are settings of each document and can differ from file to file.
        /// </summary>
        public UnitSystem ModelUnitSystem => UnitSystem.Millimeters;
        public int ModelDistanceDisplayPrecision => 2;

        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
#pragma warning disable CS0067 // Nothing in the stand-in replaces objects.
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
#pragma warning restore CS0067
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
        public static event EventHandler<DocumentEventArgs> CloseDocument;

        // A new document as Rhino's default template makes it: Top, Front and Right parallel
        // views and the Perspective view, which is active.
        internal static RhinoDoc CreateNew()
        {
            var doc = new RhinoDoc();
            var z = new Vector3d(0, 0, 1);
            doc.Views.Add(new RhinoView(doc, "Top", false, new Point3d(0, 0, 100), new Point3d(0, 0, 0), new Vector3d(0, 1, 0)));
            doc.Views.Add(new RhinoView(doc, "Front", false, new Point3d(0, -100, 0), new Point3d(0, 0, 0), z));
            doc.Views.Add(new RhinoView(doc, "Right", false, new Point3d(100, 0, 0), new Point3d(0, 0, 0), z));
            doc.Views.Add(new RhinoView(doc, "Perspective", true, new Point3d(-80, -100, 50), new Point3d(0, 0, 0), z));
            doc.Views.ActiveView = doc.Views.Last();
            return doc;
        }

        internal void Close()
        {
            CloseDocument?.Invoke(null, new DocumentEventArgs(this));
            foreach (RhinoView view in Views.ToList())
                RhinoView.RaiseDestroy(view);
            s_documents.Remove(this);
        }

        internal void RaiseEndOpen(bool merge) => EndOpenDocument?.Invoke(null, new DocumentOpenEventArgs(this, merge));

        /// <summary>
        /// These event arguments carry no object, unlike Rhino, whose RhinoObjectEventArgs give the
        /// added or deleted object and its id.
        /// </summary>
        internal static void RaiseAdd() => AddRhinoObject?.Invoke(null, new RhinoObjectEventArgs());

        internal static void RaiseDelete() => DeleteRhinoObject?.Invoke(null, new RhinoObjectEventArgs());
    }

    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc document) { Document = document; }

        public RhinoDoc Document { get; }
    }

    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        internal DocumentOpenEventArgs(RhinoDoc document, bool merge) : base(document) { Merge = merge; }

        public bool Merge { get; }
    }
}

namespace Rhino.DocObjects
{
    public class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry) { Geometry = geometry; }

        public GeometryBase Geometry { get; }
    }

    // A block reference. The stand-in has no block definitions, so there is nothing to explode.
    public class InstanceObject : RhinoObject
    {
        internal InstanceObject() : base(null) { }

        public void Explode(bool explodeNestedInstances, out RhinoObject[] pieces, out ObjectAttributes[] pieceAttributes, out Transform[] pieceTransforms)
        {
            pieces = Array.Empty<RhinoObject>();
            pieceAttributes = Array.Empty<ObjectAttributes>();
            pieceTransforms = Array.Empty<Transform>();
        }
    }

    public class ObjectAttributes { }

    // Every object in the stand-in document is a normal, visible, unlocked one.
    public class ObjectEnumeratorSettings
    {
        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
        public bool VisibleFilter { get; set; }
        public bool IncludeLights { get; set; }
        public bool IncludeGrips { get; set; }
        public bool IncludePhantoms { get; set; }
        public bool ReferenceObjects { get; set; }
    }

    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs() { }
    }

    public class RhinoReplaceObjectEventArgs : EventArgs { }
}

namespace Rhino.DocObjects.Tables
{
    public class ViewTable : IEnumerable<RhinoView>
    {
        private readonly List<RhinoView> m_views = new List<RhinoView>();

        internal ViewTable() { }

        public RhinoView ActiveView { get; internal set; }

        internal void Add(RhinoView view) => m_views.Add(view);

        public void Redraw()
        {
            foreach (RhinoView view in m_views.ToList())
                view.Redraw();
        }

        public IEnumerator<RhinoView> GetEnumerator() => m_views.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ObjectTable
    {
        private readonly List<RhinoObject> m_objects = new List<RhinoObject>();

        internal ObjectTable() { }

        /// <summary>
        /// Only NormalObjects is consulted: true returns a copy of every object and false returns
        /// none. The other filters are ignored, unlike Rhino, which applies each setting.
        /// </summary>
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) =>
            settings.NormalObjects ? m_objects.ToList() : new List<RhinoObject>();

        public BoundingBox BoundingBoxVisible =>
            m_objects.Aggregate(new BoundingBox(Array.Empty<Point3d>()),
                (box, obj) => BoundingBox.Union(box, obj.Geometry.GetBoundingBox(Plane.WorldXY)));

        internal void Add(GeometryBase geometry)
        {
            m_objects.Add(new RhinoObject(geometry));
            RhinoDoc.RaiseAdd();
        }

        internal void DeleteAll()
        {
            while (m_objects.Count > 0)
            {
                m_objects.RemoveAt(m_objects.Count - 1);
                RhinoDoc.RaiseDelete();
            }
        }
    }

    // The document's user text; the stand-in's documents have none.
    public class StringTable
    {
        private readonly List<string> m_keys = new List<string>();

        public int Count => m_keys.Count;

        public string GetKey(int i) => m_keys[i];
    }
}

namespace Rhino.FileIO
{
    public class FileWriteOptions
    {
        public bool WriteSelectedObjectsOnly { get; set; }
    }

    public class FileReadOptions
    {
        public bool ImportMode { get; set; }
        public bool ImportReferenceMode { get; set; }
    }

    public class BinaryArchiveWriter
    {
        private readonly BinaryWriter m_writer;

        internal BinaryArchiveWriter(Stream stream) { m_writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true); }

        /// <summary>
        /// Writes the two numbers as plain 32-bit integers through a BinaryWriter and always
        /// returns true, whereas Rhino's archive writes its own 3dm chunk format and can report a
        /// failed write.
        /// </summary>
        public bool Write3dmChunkVersion(int major, int minor)
        {
            m_writer.Write(major);
            m_writer.Write(minor);
            return true;
        }

        public void WriteString(string value) => m_writer.Write(value ?? "");
    }

    public class BinaryArchiveReader
    {
        private readonly BinaryReader m_reader;

        internal BinaryArchiveReader(Stream stream) { m_reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true); }

        public void Read3dmChunkVersion(out int major, out int minor)
        {
            major = m_reader.ReadInt32();
            minor = m_reader.ReadInt32();
        }

        public string ReadString() => m_reader.ReadString();
    }
}
