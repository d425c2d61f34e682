using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Rhino;

namespace CameraTools
{
    /// <summary>
    /// A camera that frames can be traced against.
    /// </summary>
    /// <remarks>
    /// Serialized with explicit element names rather than property names, so a camera
    /// library that has been hand edited outside of Rhino keeps working after a rename.
    /// </remarks>
    [Serializable]
    [XmlType("Camera")]
    public class Camera : IComparable<Camera>
    {
        /// <summary>
        /// Also the name IsGeneric compares against, case-insensitively, and what a blank or
        /// whitespace manufacturer is replaced with on construction and on read.
        /// </summary>
        public const string GenericManufacturer = "Generic";

        bool mb_favorite;
        /// <summary>
        /// Carried through Clone but has no XmlElement and is not public, so it is not written to
        /// the library file and reads back as false.
        /// </summary>
        bool m_anamorphicLens;

        [XmlElement("Manufacturer")] public string Manufacturer { get; set; } = GenericManufacturer;
        [XmlElement("Name")]         public string Name { get; set; } = "Super 35 (4 perf)";
        [XmlElement("GateWidth")]    public double GateWidth { get; set; } = 24.89;
        [XmlElement("GateHeight")]   public double GateHeight { get; set; } = 18.66;
        /// <summary>
        /// With DefaultValue(false) the serializer leaves the element out for false, so only the
        /// default camera carries a Default element in the file.
        /// </summary>
        [XmlElement("Default"), System.ComponentModel.DefaultValue(false)] public bool IsDefault { get; set; }

        /// <summary>
        /// Width over height; a zero or negative height gives 1.0 rather than a division by zero.
        /// The built-in values give 24.89 / 18.66 ≈ 1.334.
        /// </summary>
        [XmlIgnore]
        public double Aspect { get { return GateHeight > 0.0 ? GateWidth / GateHeight : 1.0; } }

        public Camera() { }
        public Camera(double gateWidth, double gateHeight, string manufacturer, string cameraName, bool anamorphic = false)
        {
            GateWidth = gateWidth;
            GateHeight = gateHeight;
            // Trimmed here so that SameCamera and the sort see the same text whether a camera was
            // typed in or read from a file.
            Manufacturer = string.IsNullOrWhiteSpace(manufacturer) ? GenericManufacturer : manufacturer.Trim();
            Name = cameraName != null ? cameraName.Trim() : "";
            m_anamorphicLens = anamorphic;
        }

        /// <summary>A copy, used when the library file is being edited.</summary>
        public Camera Clone()
        {
            // IsDefault is copied through the property, not SetDefaultStatus, so cloning never
            // clears the default on the cameras in the library.
            return new Camera(GateWidth, GateHeight, Manufacturer, Name, m_anamorphicLens) { IsDefault = IsDefault };
        }

        /// <summary>The order cameras are listed in: named manufacturers first, Generic last, bigger gates first.</summary>
        public int CompareTo(Camera other) { return CameraLibrary.DefaultOrder(this, other); }

        public override string ToString() { return GetCameraManufactAndName(); }
        public float getGateAspect() { return (float)Aspect; }
        public double GetGateWidth() { return GateWidth; }
        public double GetGateHeight() { return GateHeight; }
        public string GetCameraManufactAndName() { return Manufacturer + ", " + Name; }
        public bool GetFavoriteStatus() { return mb_favorite; }
        public bool GetDefaultStatus() { return IsDefault; }
        public void SetFavoriteStatus(bool status) { mb_favorite = status; }
        /// <summary>
        /// Setting true clears the flag on every camera in CameraLibrary.Cameras first, so at most
        /// one library camera is the default; a camera not in the library still clears the others.
        /// </summary>
        public void SetDefaultStatus(bool status)
        {
            if (status)
            {
                // Touching Cameras loads the library if it has not been loaded yet.
                foreach (var camera in CameraLibrary.Cameras)
                    camera.IsDefault = false;
            }
            IsDefault = status;
        }
        public void SetAnamorphicStatus(bool anamorphic) { m_anamorphicLens = anamorphic; }
    }

    /// <summary>The <CameraLibrary> element written to and read from disk.</summary>
    [XmlRoot("CameraLibrary")]
    public class CameraLibraryFile
    {
        [XmlElement("Camera")]
        public List<Camera> Cameras { get; set; } = new List<Camera>();
    }

    /// <summary>
    /// The camera list: the gate sizes the plug-in frames against.
    /// </summary>
    /// <remarks>
    /// Cameras are kept sorted (see <see cref="DefaultOrder"/>) and the list is what
    /// is written to <see cref="UserLibraryPath"/> whenever it changes, so it is also
    /// the file the user edits and shares. When that file does not exist yet it is
    /// seeded from the built in list.
    /// </remarks>
    public static class CameraLibrary
    {
        const string DefaultsResource = "CameraTools.EmbeddedResources.Cameras.xml";
        const string LibraryFileName = "Cameras.xml";

        /// <summary>
        /// Null until first use; everything reaches it through Cameras, which loads it. SortAndSave
        /// uses the field directly and so relies on Cameras having been touched before it.
        /// </summary>
        static List<Camera> s_cameras;

        /// <summary>Every camera, already sorted.</summary>
        public static List<Camera> Cameras { get { EnsureLoaded(); return s_cameras; } }

        /// <summary>
        /// The camera a new viewport starts on. Falls back to the first camera rather
        /// than handing back something the library has never heard of.
        /// </summary>
        public static Camera DefaultCamera
        {
            get
            {
                foreach (Camera camera in Cameras)
                    if (camera.IsDefault)
                        return camera;
                // A new Camera() here is not added to the library, so changes made to it are not
                // saved.
                return Cameras.Count > 0 ? Cameras[0] : new Camera();
            }
        }

        /// <summary>The camera library file, in the plug-in's settings folder.</summary>
        public static string UserLibraryPath
        {
            get
            {
                string folder = null;
                // Any failure reaching the plug-in's settings folder falls through to the per-user
                // application data folder.
                try { folder = CameraToolsPlugIn.Instance?.SettingsDirectory; } catch { }
                if (string.IsNullOrEmpty(folder))
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CameraTools");
                return Path.Combine(folder, LibraryFileName);
            }
        }

        /// <summary>Fires whenever a camera is added, removed or changed.</summary>
        public static event EventHandler Changed;

        /// <summary>
        /// The order cameras are listed in, everywhere.
        /// </summary>
        /// <remarks>
        /// Named manufacturers first and Generic last, then by manufacturer, then largest
        /// gate first within a maker, then by name.
        /// </remarks>
        public static int DefaultOrder(Camera a, Camera b)
        {
            // Nulls sort last. Equal references return 0 before the null checks so two nulls
            // compare equal.
            if (ReferenceEquals(a, b)) return 0;
            if (a is null) return 1;
            if (b is null) return -1;

            int result = CompareManufacturers(a.Manufacturer, b.Manufacturer);
            if (result == 0)
                result = b.GateWidth.CompareTo(a.GateWidth);
            if (result == 0)
                result = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            return result;
        }

        /// <summary>Generic last, the rest alphabetical.</summary>
        public static int CompareManufacturers(string a, string b)
        {
            bool generic_a = IsGeneric(a);
            bool generic_b = IsGeneric(b);
            if (generic_a != generic_b)
                return generic_a ? 1 : -1;
            // Only reached when both are Generic or both are not; null compares as "".
            return string.Compare(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsGeneric(string manufacturer)
        {
            // Null, empty and whitespace all count as Generic, matching how the constructor and
            // Read fill a blank manufacturer.
            return string.IsNullOrWhiteSpace(manufacturer) ||
                   string.Equals(manufacturer.Trim(), Camera.GenericManufacturer, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True when two cameras are the same body, gate and all, whatever order they were read in.</summary>
        public static bool SameCamera(Camera a, Camera b)
        {
            return a != null && b != null &&
                   string.Equals(a.Manufacturer?.Trim(), b.Manufacturer?.Trim(), StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(a.Name?.Trim(), b.Name?.Trim(), StringComparison.OrdinalIgnoreCase) &&
                   Math.Abs(a.GateWidth - b.GateWidth) < SamenessTolerance &&
                   Math.Abs(a.GateHeight - b.GateHeight) < SamenessTolerance;
        }

        /// <summary>Two gate sizes this close are the same gate.</summary>
        /// <remarks>
        /// Camera data is rounded to different decimal places in different sources,
        /// so an exact comparison would turn up the same camera twice.
        /// </remarks>
        const double SamenessTolerance = 0.005;

        /// <summary>True when a camera like this one is already in the library.</summary>
        public static bool Contains(Camera camera)
        {
            foreach (Camera existing in Cameras)
                if (SameCamera(existing, camera))
                    return true;
            return false;
        }

        /// <summary>
        /// Adds a camera, with no-one to ask: importing the built in list, or reading a
        /// library someone else shared, never wants to stop and put up a dialog.
        /// </summary>
        /// <returns>True when the camera was added; false when it was already there.</returns>
        public static bool Add(Camera camera)
        {
            // Gates of zero or less are refused here, in Merge and on load, so Aspect and the sort
            // never see them.
            if (camera is null || camera.GateWidth <= 0.0 || camera.GateHeight <= 0.0)
                return false;
            if (Contains(camera))
                return false;

            Cameras.Add(camera);
            // Re-applies the flag through SetDefaultStatus so an added default takes the flag off
            // every other camera.
            if (camera.IsDefault)
                camera.SetDefaultStatus(true);
            SortAndSave();
            return true;
        }

        /// <summary>Removes a camera, but never the last one: the library has to contain at least one.</summary>
        public static bool Remove(Camera camera)
        {
            // Also refused for a camera that is not in the list, once only one camera is left.
            if (camera is null || Cameras.Count <= 1)
                return false;

            // Removal is by reference (Camera does not override Equals), so a clone or a merely
            // similar camera is not removed.
            bool removed = Cameras.Remove(camera);
            if (removed)
                SortAndSave();
            return removed;
        }

        /// <summary>Makes one camera the default for new viewports, and clears it on every other.</summary>
        public static void SetDefault(Camera camera)
        {
            // Checked by reference, so a clone of a library camera is ignored.
            if (camera is null || !Cameras.Contains(camera))
                return;

            camera.SetDefaultStatus(true);
            SortAndSave();
        }

        /// <summary>
        /// Merges another library file into this one. Cameras that are already here are
        /// left alone.
        /// </summary>
        /// <returns>How many cameras were added; <paramref name="skipped"/> how many were already present.</returns>
        public static int Import(string path, out int skipped)
        {
            // A file that cannot be opened or parsed throws out of here to the caller; nothing is
            // added in that case.
            return Merge(ReadFile(path), out skipped);
        }

        /// <summary>Writes the library out, for sharing.</summary>
        public static void Export(string path)
        {
            WriteFile(path, Cameras);
        }

        /// <summary>Writes a chosen set of cameras out, for sharing part of the library.</summary>
        public static void Export(string path, IEnumerable<Camera> cameras)
        {
            WriteFile(path, cameras);
        }

        /// <summary>
        /// Renames / re-gates one camera. Refused when the result would be a camera the
        /// library already has, so that editing cannot create the duplicates importing does.
        /// </summary>
        public static bool Update(Camera camera, string manufacturer, string name, double gateWidth, double gateHeight)
        {
            if (camera is null || gateWidth <= 0.0 || gateHeight <= 0.0)
                return false;

            // Built only to trim and default the names the same way the constructor does before
            // comparing; its own default flag is not used.
            Camera edited = new Camera(gateWidth, gateHeight, manufacturer, name);
            foreach (Camera existing in Cameras)
                if (!ReferenceEquals(existing, camera) && SameCamera(existing, edited))
                    return false;

            camera.Manufacturer = edited.Manufacturer;
            camera.Name = edited.Name;
            camera.GateWidth = gateWidth;
            camera.GateHeight = gateHeight;
            SortAndSave();
            return true;
        }

        /// <summary>
        /// The cameras that are not one of the plug-in's own.
        /// </summary>
        /// <remarks>
        /// Matched with <see cref="SameCamera"/>, so a built-in camera whose gate has been
        /// nudged by a rounding error (see the tolerance there) still counts as one.
        /// </remarks>
        public static List<Camera> GetNonBuiltInCameras()
        {
            List<Camera> builtIn = ReadDefaults() ?? new List<Camera>();

            // Re-reads the embedded list on every call. If that fails, builtIn is empty and every
            // camera is returned.
            return Cameras.FindAll(camera => builtIn.Exists(b => SameCamera(b, camera)) == false);
        }

        /// <summary>Puts the built in cameras back, keeping anything the user added.</summary>
        public static int RestoreDefaults()
        {
            return RestoreDefaults(removeOthers: false, out _);
        }

        /// <summary>
        /// Puts the built in cameras back.
        /// </summary>
        /// <remarks>
        /// <paramref name="removeOthers"/> additionally drops every camera that is not one
        /// of the plug-in's own, restoring its default to the built-in one.
        /// </remarks>
        /// <param name="removeOthers">Remove every camera that is not one of the plug-in's own.</param>
        /// <param name="removed">How many cameras <paramref name="removeOthers"/> dropped.</param>
        /// <returns>How many had to be put back.</returns>
        public static int RestoreDefaults(bool removeOthers, out int removed)
        {
            removed = 0;
            List<Camera> builtIn = ReadDefaults() ?? new List<Camera>();

            // With no readable built-in list nothing is removed, so the library is never emptied
            // by this.
            if (removeOthers && builtIn.Count > 0)
            {
                removed = Cameras.RemoveAll(camera => builtIn.Exists(b => SameCamera(b, camera)) == false);

                // The default moves back onto the built-in one, and off everything else.
                foreach (Camera camera in Cameras)
                    camera.IsDefault = builtIn.Exists(b => b.IsDefault && SameCamera(b, camera));
            }

            int restored = Merge(builtIn, out _);
            // Merge saves only when it added something, so a removal or a default moved back has
            // to be saved here itself.
            if (removeOthers && builtIn.Count > 0 && restored == 0)
                SortAndSave();
            return restored;
        }

        /// <summary>Adds every camera in a list that is not already in this one, without asking.</summary>
        static int Merge(List<Camera> incoming, out int skipped)
        {
            int added = 0;
            skipped = 0;

            // The library can only have one default: if it already has one, nothing that is
            // brought in is allowed to displace it.
            bool already_has_default = Cameras.Exists(camera => camera.IsDefault);

            foreach (Camera camera in incoming)
            {
                // The incoming cameras are added as they are, not cloned, and a duplicate inside
                // the incoming list is also caught because each added camera is already in
                // Cameras.
                if (camera is null || camera.GateWidth <= 0.0 || camera.GateHeight <= 0.0 || Contains(camera))
                {
                    skipped++;
                    continue;
                }

                if (already_has_default)
                    camera.IsDefault = false;
                else if (camera.IsDefault)
                    already_has_default = true;

                Cameras.Add(camera);
                added++;
            }

            if (added > 0)
                SortAndSave();
            return added;
        }

        static void SortAndSave()
        {
            // Sorted before saving so the file on disk is always in list order.
            s_cameras.Sort(DefaultOrder);
            Save();
            // Raised after the save even when the save failed, since Save only logs the error.
            Changed?.Invoke(null, EventArgs.Empty);
        }

        public static void Save()
        {
            try
            {
                string path = UserLibraryPath;
                // The settings folder may not exist on the first save.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                WriteFile(path, Cameras);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Camera Tools: could not save the camera library ({0})", ex.Message);
            }
        }

        static void EnsureLoaded()
        {
            if (s_cameras != null)
                return;

            // The user's library comes first; the built in list is only the starting point.
            List<Camera> loaded = null;

            string user_path = UserLibraryPath;
            if (File.Exists(user_path))
            {
                try { loaded = ReadFile(user_path); }
                catch (Exception ex) { RhinoApp.WriteLine("Camera Tools: could not read {0} ({1}), using the built-in camera list", user_path, ex.Message); }
            }

            // A hand-edited file can hold gates of zero or less; they are dropped here as Add and
            // Merge would refuse them.
            loaded?.RemoveAll(c => c is null || c.GateWidth <= 0.0 || c.GateHeight <= 0.0);

            // An unreadable or empty user file falls back to the built-in list. That list is not
            // written back until the next change.
            if (loaded == null || loaded.Count == 0)
                loaded = ReadDefaults();

            if (loaded == null || loaded.Count == 0)
                loaded = new List<Camera> { new Camera { IsDefault = true } };

            loaded.Sort(DefaultOrder);
            s_cameras = loaded;
        }

        /// <summary>The camera list that ships inside the plug-in.</summary>
        public static List<Camera> ReadDefaults()
        {
            try
            {
                using (var stream = typeof(CameraLibrary).Assembly.GetManifestResourceStream(DefaultsResource))
                {
                    if (stream is null)
                    {
                        RhinoApp.WriteLine("Camera Tools: built-in camera list is missing from the plug-in");
                        return null;
                    }
                    return Read(stream);
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Camera Tools: could not read the built-in camera list ({0})", ex.Message);
                return null;
            }
        }

        public static List<Camera> ReadFile(string path)
        {
            using (var stream = File.OpenRead(path))
                return Read(stream);
        }

        static List<Camera> Read(Stream stream)
        {
            var serializer = new XmlSerializer(typeof(CameraLibraryFile));
            // Names are normalised on read the same way as in the constructor, so hand edits with
            // stray spaces still match.
            var list = ((CameraLibraryFile)serializer.Deserialize(stream))?.Cameras ?? new List<Camera>();
            foreach (Camera camera in list)
            {
                camera.Manufacturer = string.IsNullOrWhiteSpace(camera.Manufacturer) ? Camera.GenericManufacturer : camera.Manufacturer.Trim();
                camera.Name = camera.Name != null ? camera.Name.Trim() : "";
            }
            return list;
        }

        /// <remarks>
        /// No xmlns on the <CameraLibrary> element, matching the embedded defaults.
        /// </remarks>
        public static void WriteFile(string path, IEnumerable<Camera> cameras)
        {
            var library = new CameraLibraryFile { Cameras = new List<Camera>(cameras) };
            var serializer = new XmlSerializer(typeof(CameraLibraryFile));
            // UTF-8 without a byte order mark.
            var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };

            using (var writer = XmlWriter.Create(path, settings))
            {
                var namespaces = new XmlSerializerNamespaces();
                // The empty prefix and namespace stop the serializer adding its default xsi and
                // xsd declarations.
                namespaces.Add("", "");
                serializer.Serialize(writer, library, namespaces);
            }
        }
    }
}
