using System.Drawing;
using System.Reflection;
using Rhino;
using Rhino.FileIO;
using Rhino.PlugIns;
using Rhino.UI;

namespace CameraTools;

public class CameraToolsPlugIn : PlugIn
{
  private const string PanelIconResource = "CameraTools.EmbeddedResources.CameraTools.ico";

  // The setups saved with a document, keyed by its runtime serial number;
  // restored (or discarded for a merge) once Rhino finishes opening the file.
  private uint m_applyDocSerial;
  private EventHandler m_applyOnIdle;
  private readonly Dictionary<uint, CameraToolsDocumentData> m_pendingSetups =
    new();

  public CameraToolsPlugIn()
  {
    Instance = this;
  }

  ///<summary>Gets the only instance of the CameraTools plug-in.</summary>
  public static CameraToolsPlugIn Instance { get; private set; }

  public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

  protected override LoadReturnCode OnLoad(ref string errorMessage)
  {
    Panels.RegisterPanel(this, typeof(ReticleDialog), "Camera Tools", LoadPanelIcon(), PanelType.PerDoc);
    Rhino.RhinoDoc.EndOpenDocument += OnEndOpenDocument;

    // Text defaults are per document; drop a closed document's entry.
    Rhino.RhinoDoc.CloseDocument += (sender, e) =>
      ViewportTextDefaults.Forget(e.Document);

    return LoadReturnCode.Success;
  }

  // The per-viewport setups and the default viewport text are written into the
  // .3dm as an opaque chunk and read back the same way; exports of selected
  // objects only leave them out.
  protected override bool ShouldCallWriteDocument(FileWriteOptions options)
  {
    // Nothing is written when no viewport is watched and there is no default text.
    return
      (WatchedViewports.watchList.Count > 0 || ViewportTextDefaults.Any) &&
      !options.WriteSelectedObjectsOnly;
  }

  protected override void WriteDocument(
    RhinoDoc doc,
    BinaryArchiveWriter archive,
    FileWriteOptions options)
  {
    var data = new CameraToolsDocumentData();
    var defaultText = ViewportTextDefaults.Get(doc);
    data.DefaultText = defaultText?.Clone();

    foreach (var viewport in WatchedViewports.watchList)
    {
      var owner = viewport.GetView()?.Document;
      // Viewports with no document are written into every document's save.
      if (owner != null &&
          owner.RuntimeSerialNumber != doc.RuntimeSerialNumber)
        continue; // another document's view, its own save writes it

      try
      {
        data.Viewports.Add(viewport.GetSettings());
      }
      catch (Exception e)
      {
        RhinoApp.WriteLine(
          "Camera Tools: could not save a viewport setup ({0})", e.Message);
      }
    }

    // The reader reads this version and then ignores it.
    archive.Write3dmChunkVersion(1, 0);
    archive.WriteString(data.ToXml());
  }

  protected override void ReadDocument(
    RhinoDoc doc,
    BinaryArchiveReader archive,
    FileReadOptions options)
  {
    archive.Read3dmChunkVersion(out int major, out int minor);
    // The string is read before the import check, so every read consumes the chunk the same way.
    string xml = archive.ReadString();

    // Import or reference-model reads must not disturb the open document.
    if (options.ImportMode || options.ImportReferenceMode)
      return;

    var data = CameraToolsDocumentData.FromXml(xml);
    if (data == null)
    {
      RhinoApp.WriteLine("Camera Tools: the saved viewport setups in this file couldn't be read.");
      return;
    }

    if (data.DefaultText != null)
      ViewportTextDefaults.Set(doc, data.DefaultText);
    // Only documents with viewport setups are queued; the default text is applied at once.
    if (data.Viewports.Count > 0)
      m_pendingSetups[doc.RuntimeSerialNumber] = data;
  }

  // Restore the saved per-viewport watched setups once Rhino has finished
  // opening the document. This is done on idle, outside any chunk read, so
  // watching a viewport doesn't run while the document is being populated.
  private void OnEndOpenDocument(object sender, Rhino.DocumentOpenEventArgs e)
  {
    if (e.Document == null || !m_pendingSetups.ContainsKey(e.Document.RuntimeSerialNumber))
      return;
    if (e.Merge)
    {
      // A merged file's setups are discarded.
      m_pendingSetups.Remove(e.Document.RuntimeSerialNumber);
      return;
    }
    m_applyDocSerial = e.Document.RuntimeSerialNumber;
    // Subscribes only once. The handler is kept so it can unsubscribe itself.
    if (m_applyOnIdle == null)
      RhinoApp.Idle += m_applyOnIdle = OnIdleApplySetups;
  }

  private void OnIdleApplySetups(object sender, EventArgs e)
  {
    // One-shot: unsubscribing first means the restore runs once even if it throws.
    RhinoApp.Idle -= m_applyOnIdle;
    m_applyOnIdle = null;

    var doc = RhinoDoc.FromRuntimeSerialNumber(m_applyDocSerial);
    if (doc == null || !m_pendingSetups.TryGetValue(m_applyDocSerial, out var data))
      return;
    m_pendingSetups.Remove(m_applyDocSerial);

    // In case a closed document's watch list still lingers in the static list.
    WatchedViewports.CheckAndRemoveViewports();

    int restored = 0;
    foreach (var settings in data.Viewports)
    {
      var view = FindView(doc, settings);
      if (view == null)
        continue;
      try
      {
        // A null result means the view wasn't watched and isn't counted.
        if (WatchedViewports.WatchWithSettings(view, settings) != null)
          restored++;
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine("Camera Tools: could not restore the setup for {0} ({1})",
          settings.ViewportName, ex.Message);
      }
    }

    if (restored > 0)
    {
      // Refresh the panel so the restored watches show right away.
      Panels.GetPanel<ReticleDialog>(doc)?.RefreshPanel();
      doc.Views.Redraw();
    }
  }

  // Prefer the view that displayed the viewport when it was watched, matched
  // by view ID; otherwise take the first perspective view with a matching
  // viewport name.
  private static Rhino.Display.RhinoView FindView(
    RhinoDoc doc,
    ViewportSettings settings)
  {
    Rhino.Display.RhinoView byName = null;
    foreach (var view in doc.Views)
    {
      // An ID match wins at once, even over a name match found earlier.
      if (view.ActiveViewportID == settings.ViewportId)
        return view;
      if (byName == null && !string.IsNullOrEmpty(settings.ViewportName) &&
          string.Equals(view.ActiveViewport.Name, settings.ViewportName,
            StringComparison.OrdinalIgnoreCase) &&
          view.ActiveViewport.IsPerspectiveProjection)
        byName = view;
    }
    return byName;
  }

  // Loads CameraTools.ico from the plug-in assembly as the panel tab icon;
  // returns null when the resource is missing or can't be read.
  private static Icon LoadPanelIcon()
  {
    try
    {
      using var stream = typeof(CameraToolsPlugIn).Assembly
        .GetManifestResourceStream(PanelIconResource);
      return stream == null ? null : new Icon(stream);
    }
    catch (Exception)
    {
      return null;
    }
  }
}
