using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace CameraTools;

// The base class of the add-on's commands. Keeps one handler for pressing
// help while a command is running or its option bar is showing, which would
// otherwise point at the Rhino wiki.
public abstract class CameraToolsCommand : Command
{
  /// <summary>
  /// Points F1 inside a running command at the local page rather than the Rhino wiki.
  /// </summary>
  protected override string CommandContextHelpUrl =>
    CameraToolsHelp.PageUrl(EnglishName);

  protected override void OnHelp()
  {
    CameraToolsHelp.Show(EnglishName);
  }

  // True when the active view is a perspective one; otherwise says so on the
  // command line.
  protected bool RequirePerspective(RhinoDoc doc)
  {
    // A null document or view fails with the message, just like a parallel view.
    var view = doc?.Views.ActiveView;
    if (view != null && view.ActiveViewport.IsPerspectiveProjection)
      return true;

    RhinoApp.WriteLine("{0} must be called from a perspective viewport.", EnglishName);
    return false;
  }

  // The active viewport's watched setup, added when it isn't watched yet.
  protected WatchedViewport GetWatched(RhinoDoc doc)
  {
    return GetWatched(doc, WatchedViewports.maskDrawStatus.CheckAndAdd);
  }

  protected WatchedViewport GetWatched(
    RhinoDoc doc,
    WatchedViewports.maskDrawStatus action)
  {
    if (!RequirePerspective(doc))
      return null;

    int index = WatchedViewports.CheckViewport(action);
    // Rejects a negative result and any index outside the current list.
    if (index < 0 || index >= WatchedViewports.watchList.Count)
      return null;

    return WatchedViewports.watchList[index];
  }

  protected static void RefreshPanel(RhinoDoc doc)
  {
    Panels.GetPanel<ReticleDialog>(doc)?.RefreshPanel();
  }
}
