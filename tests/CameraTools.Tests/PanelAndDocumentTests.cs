/*
 * Drives the plug-in by typing command lines into a host session, then checks the printed output,
 * the captured draw calls and the watch list. It covers the help pages, saving and reopening a
 * document with watched views, the panel's main and reticle pages, the camera manager, following
 * view changes and closing the panel. Bare numbers and "n=value" lines in the input answer the
 * panel's numbered items, as its printed listing shows.
 */
using Rhino;
using Xunit;

namespace CameraTools.Tests;

// What goes through the panel, the help pages, the document and its events.
public class PanelAndDocumentTests
{
    [Fact]
    public void Help_extracts_the_pages_and_prints_the_page_when_nothing_can_open_it()
    {
        // With PATH emptied, no program can be found to open a page, so its path is printed
        // instead.
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", "");
        string output;
        try
        {
            output = Session.Run("Camera_Lens", "F1", "Esc", "Camera_Tools", "Panel", "2", "");
        }
        finally
        {
            // PATH is put back even if Run throws, since later tests need it.
            Environment.SetEnvironmentVariable("PATH", path);
        }

        string page = CameraToolsHelp.PagePath("Camera_Lens");
        Assert.Equal("index.html", Path.GetFileName(page));
        // The page on disk carries the anchor for this command.
        Assert.Contains("id=\"camera_lens\"", File.ReadAllText(page));
        // The split count shows the message printed exactly twice.
        Assert.Equal(2, output.Split("The page is " + page).Length - 1);
    }

    [Fact]
    public void Save_and_open_restore_the_watched_viewports_and_default_text_but_not_on_merge_or_import()
    {
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".3dm");
        // Adds a 2.39 reticle, saves, then reopens the same file within the session.
        var host = Session.Start($"-Camera_AddReticle\n2.39\nSave {file}\nOpen {file}\n");
        RhinoDoc first = RhinoDoc.ActiveDoc;
        Guid id = Session.View("Perspective").ActiveViewportID;
        // Text defaults are set on the first document so their fate after Open can be checked.
        ViewportTextDefaults.Set(first, ViewportTextSettings.CreateDefault());
        host.Run();

        Assert.NotSame(first, RhinoDoc.ActiveDoc);
        // The closed document loses its defaults, and the opened one gets the saved ones.
        Assert.Null(ViewportTextDefaults.Get(first));
        Assert.NotNull(ViewportTextDefaults.Get(RhinoDoc.ActiveDoc));
        WatchedViewport restored = Assert.Single(WatchedViewports.watchList);
        // The restored entry keeps the saved viewport id, resolves to the live Perspective
        // viewport, and has its mask and reticle as saved.
        Assert.Equal(id, restored.GetViewportID());
        Assert.Same(Session.View("Perspective").ActiveViewport, restored.GetViewport());
        Assert.True(restored.GetMaskStatus());
        Assert.Contains(restored.m_reticleList, r => Math.Abs(r.GetAspect() - 2.39f) < 1e-4);

        host = Session.Start();
        // Merging brings in the text defaults but no watched viewport.
        host.Open(file, merge: true);
        host.AfterLine();
        Assert.Empty(WatchedViewports.watchList);
        Assert.NotNull(ViewportTextDefaults.Get(RhinoDoc.ActiveDoc));

        host = Session.Start();
        // Importing brings in neither.
        host.Open(file, import: true);
        host.AfterLine();
        Assert.Empty(WatchedViewports.watchList);
        Assert.Null(ViewportTextDefaults.Get(RhinoDoc.ActiveDoc));
    }

    [Fact]
    public void Panel_main_page_sets_camera_lens_anamorphic_locks_and_adds_reticles()
    {
        // The camera is looked up by name, so the test does not depend on the library's order.
        int fullFrame = CameraLibrary.Cameras.FindIndex(c => c.Name == "Full Frame (8 perf)");
        string output = Session.Run("Camera_Tools", "Panel", "2", $"4={fullFrame}", "5=50", "6", "23", "18", "1=2.39", "5", "1", "",
            "SetActiveViewport Top", "Panel", "");

        WatchedViewport watched = Session.Watched;
        Assert.Equal("Full Frame (8 perf)", watched.GetCamera().Name);
        Assert.Equal(50, watched.GetLensLength(), 6);
        Assert.True(watched.GetIsAnamorphic());
        Assert.True(watched.GetLockHeight());
        Assert.Contains(watched.m_reticleList, r => Math.Abs(r.GetAspect() - 2.39f) < 1e-4);
        Assert.False(watched.GetMaskStatus());
        // The panel refuses the parallel Top view and prints why.
        Assert.Contains("Camera Tools can only be applied to Perspective Viewports", output);
    }

    [Fact]
    public void Panel_reticle_row_draws_marks_safe_frame_and_matte_and_solos_by_thumbnail()
    {
        // Edits an added 2.39 reticle through the panel and captures a frame, then solos by
        // thumbnail, ends the solo and captures again.
        string output = Session.Run("-Camera_AddReticle", "2.39", "Camera_Tools", "Panel",
            "20", "2.00", "22=5", "23", "24", "25", "27", "255,0,0,64", "28=2", "", "Capture",
            "Panel", "19", "", "Capture", "Panel", "19", "29", "");

        string[] frame = Session.Captures(output)[0];
        // The reticle is 1200 × 600 inside the 1600 × 800 view, drawn with thickness 5.
        Assert.Contains(frame, line => line.StartsWith("Draw2dRectangle 200,150 1200x600 stroke=") && line.EndsWith(" thickness=5 fill=0,0,0,0"));
        // The safe frame is inset 30 px on each side: 1200 − 60 = 1140 and 600 − 60 = 540.
        Assert.Contains(frame, line => line.StartsWith("Draw2dRectangle 230,180 1140x540 stroke=") && line.EndsWith(" thickness=2 fill=0,0,0,0"));
        // The top matte fills the 150 px above the reticle in the typed colour, with zero stroke
        // thickness.
        Assert.Contains("Draw2dRectangle 200,0 1200x150 stroke=255,0,0,64 thickness=0 fill=255,0,0,64", frame);
        // A short centre line runs through (800, 450), 15 px to each side.
        Assert.Contains(frame, line => line.StartsWith("Draw2dLine 785,450 815,450 "));
        // There are four dots, one at each thirds crossing.
        Assert.Equal(4, frame.Count(line => line.StartsWith("Draw2dText \"●\"")));
        Assert.Contains(frame, line => line.StartsWith("Draw2dText \"2.00 : 1\""));
        Assert.Contains("Perspective (1600x800) ", output);
        // After the solo ends, nothing is soloed and the view is back at 1600 × 900.
        Assert.Null(Session.Watched.GetSoloReticle());
        Assert.Equal(new System.Drawing.Size(1600, 900), Session.ActiveView.Size);
        Assert.True(Assert.Single(Session.Watched.m_reticleList).GetIsCameraGate());
    }

    [Fact]
    public void Camera_Manager_lists_sorts_deletes_adds_and_restores_the_built_in_cameras()
    {
        // Runs in a process of its own because the manager deletes, adds and restores cameras in
        // the saved library.
        string output = Session.RunProcess("Camera_Tools", "Panel", "2", "4=0", "3",
            "2=1", "7", "y", "10", "2^3",
            "5", "5", "2=Test Cam", "3=30", "4=20", "5",
            "10", "3", "2=" + string.Join(",", Enumerable.Range(0, 16)), "");

        // Each row prints gate width and height to two decimals and the aspect: 24.89 / 18.66
        // gives 1.33 : 1.
        Assert.Contains("| Generic | Super 35 (4 perf) | 24.89 | 18.66 | 1.33 : 1", output);
        Assert.Contains(": default | Generic | Super 35 (4 perf)", output);
        Assert.Contains(": ✔ | ARRI | ALEXA 65 (Open Gate)", output);
        Assert.Contains("Delete ARRI, ALEXA Mini LF (Open Gate) from the camera list?", output);
        Assert.Contains("Added back 1 built-in camera(s).", output);
        Assert.Contains("Gate Width (mm) ▼", output);
        // An empty name is refused with this message.
        Assert.Contains("Enter a camera name.", output);
        Assert.Contains("| ARRI | Test Cam | 30.00 | 20.00 | 1.50 : 1", output);
        Assert.Contains("1 camera(s) are not in the built-in camera list", output);
        // The purge restores nothing and removes the one added camera.
        Assert.Contains("Added back 0 built-in camera(s). Removed 1 camera(s) that weren't built in.", output);
        Assert.Contains(" 7. button \"Delete\" (disabled)", output);
    }

    [Fact]
    public void Following_the_views_updates_lens_reticles_and_height_and_drops_closed_views()
    {
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".3dm");
        // Saves first so the later Open replaces the document, then places a camera at z = 40 over
        // a mesh box topped at z = 10, capturing before and after.
        var host = Session.Start($"Save {file}\nCamera_Tools\nCamera_ToggleDisplay\nViewportSize 1000 1000\nCapture\n" +
            "PlaceCamera\n0,0,40\n0,100,40\nMeshBox\n-50,-50,0\n50,50,10\nCapture\n");
        host.Run();

        List<string[]> frames = Session.Captures(host.Output.ToString());
        // In a 1000 × 1000 view the gate letterboxes to 1000 × 750, centred at y = 125.
        Assert.Contains("Draw2dRectangle 0,125 1000x750 stroke=250,235,215 thickness=3 fill=0,0,0,0", frames[0]);
        WatchedViewport watched = Session.Watched;
        Assert.Equal(watched.GetLensLength() * watched.GetLensMultiplier(), Session.ActiveView.ActiveViewport.Camera35mmLensLength, 6);
        // 40 − 10 = 30, printed as Height: 30.00 mm.
        Assert.Contains(frames[1], line => line.StartsWith("Draw2dText \"Height: 30.00 mm\""));

        // The saved file had no watched view, so reopening it empties the watch list.
        host.Open(file);
        host.AfterLine();
        Assert.Empty(WatchedViewports.watchList);
    }

    [Fact]
    public void Closing_the_panel_drops_every_watched_viewport()
    {
        string output = Session.Run("Camera_Tools", "Camera_ToggleDisplay", "ClosePanel", "Capture");

        Assert.Empty(WatchedViewports.watchList);
        // The capture after closing has no draw calls.
        Assert.Empty(Session.Captures(output)[0]);
    }
}
