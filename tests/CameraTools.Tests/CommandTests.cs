using System.Reflection;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;
using Xunit;

namespace CameraTools.Tests;

// The commands, typed into the host as a user types them.
public class CommandTests
{
    [Fact]
    public void Load_registers_the_panel_and_every_command_by_name()
    {
        string[] commands =
        {
            "Camera_Tools", "Camera_ToggleDisplay", "Camera_AddReticle", "Camera_RemoveReticle", "Camera_ToggleReticle",
            "Camera_SoloReticle", "Camera_SoloOff", "Camera_Anamorphic", "Camera_CommonHeadroom", "Camera_Lens",
            "Camera_Height", "Camera_Level", "Camera_Lock", "Camera_SmartTarget", "Camera_SmartTargetPlane",
            "Camera_ViewportText", "Camera_ExportCurrentCamera"
        };

        // Each command is started in its dashed form and its first prompt is then cancelled with
        // Esc. The Panel step comes last, after Camera_Tools has opened the panel.
        string output = Session.Run(commands.SelectMany(c => new[] { "-" + c, "Esc" }).Concat(new[] { "Camera_Tools", "Panel" }).ToArray());

        // The count in this message matches the 17 names in the array above.
        Assert.Contains("CameraTools loaded: 17 commands.", output);
        Assert.DoesNotContain("Unknown command: Camera_", output);
        Assert.DoesNotContain(" failed: ", output);
        Assert.Contains("[Camera Tools]", output);
    }

    [Fact]
    public void Camera_Tools_opens_the_panel_and_follows_view_events_but_not_scripted()
    {
        var host = Session.Start("-Camera_Tools");
        // The watcher is turned off before the queued script runs, so the checks below see only
        // what the scripted -Camera_Tools does: it opens no panel and does not start the handler.
        CameraEventHandler.Instance.SetEventWatcher(false);
        host.Run();
        Assert.Null(Panels.GetPanel<ReticleDialog>(RhinoDoc.ActiveDoc));
        Assert.False(CameraEventHandler.Instance.mb_HandlerActive);

        Session.Run("Camera_Tools");
        Assert.NotNull(Panels.GetPanel<ReticleDialog>(RhinoDoc.ActiveDoc));
        Assert.True(CameraEventHandler.Instance.mb_HandlerActive);
    }

    [Fact]
    public void Camera_ToggleDisplay_draws_the_gate_and_its_mattes_and_refuses_a_parallel_view()
    {
        // The first toggle turns the display on and the second turns it off, each followed by a
        // capture. The third runs in the parallel Top view and is refused.
        string output = Session.Run("Camera_ToggleDisplay", "Capture", "Camera_ToggleDisplay", "Capture", "SetActiveViewport Top", "Camera_ToggleDisplay");

        Assert.Contains("Camera Tools display is on in this viewport.", output);
        string[] frame = Session.Captures(output)[0];
        // The gate is 24.89 by 18.66 mm, about 1.334 : 1, and it fills the 900 px height of the
        // 1600x900 viewport: 900 × 1.334 ≈ 1200 px wide, leaving (1600 − 1200) / 2 = 200 px of
        // matte on each side.
        Assert.Contains("Draw2dRectangle 200,0 1200x900 stroke=250,235,215 thickness=3 fill=0,0,0,0", frame);
        Assert.Contains("Draw2dRectangle 0,0 200x900 stroke=0,0,0 thickness=0 fill=0,0,0", frame);
        Assert.Contains("Draw2dRectangle 1400,0 200x900 stroke=0,0,0 thickness=0 fill=0,0,0", frame);
        Assert.Contains("Camera Tools display is off in this viewport.", output);
        Assert.Empty(Session.Captures(output)[1]);
        Assert.Contains("Camera_ToggleDisplay must be called from a perspective viewport.", output);
    }

    [Fact]
    public void Camera_AddReticle_fits_a_reticle_in_the_gate_with_a_translucent_matte()
    {
        // The scripted run sets Weight to 3 and then adds 16:9. The dialog run first rejects 1=abc
        // and then adds 2.39, so the list holds the gate plus two reticles.
        string output = Session.Run("-Camera_AddReticle", "Weight", "3", "16:9", "Capture",
            "Camera_AddReticle", "1=abc", "5", "1=2.39", "5");

        Assert.Contains("Added a 1.78 : 1 reticle.", output);
        string[] frame = Session.Captures(output)[0];
        // 1200 / (16/9) ≈ 674 px high inside the 900 px gate, with (900 − 674) / 2 = 113 px of
        // grey matte above it and below it, the lower band starting at 113 + 674 = 787.
        Assert.Contains(frame, line => line.StartsWith("Draw2dRectangle 200,113 1200x674 stroke=") && line.EndsWith(" thickness=3 fill=0,0,0,0"));
        Assert.Contains("Draw2dRectangle 200,0 1200x113 stroke=128,128,128,128 thickness=0 fill=128,128,128,128", frame);
        Assert.Contains("Draw2dRectangle 200,787 1200x113 stroke=128,128,128,128 thickness=0 fill=128,128,128,128", frame);
        Assert.Contains("Please enter an aspect as a number (2.39) or a ratio (16:9).", output);
        Assert.Contains("Added a 2.39 : 1 reticle.", output);
        Assert.Equal(3, Session.Watched.m_reticleList.Count);
    }

    [Fact]
    public void Camera_RemoveReticle_removes_ticked_reticles_or_all()
    {
        // The dialog removes only the first reticle it lists. Then All removes the other two, but
        // the camera gate stays.
        string output = Session.Run("-Camera_AddReticle", "1.78", "-Camera_AddReticle", "2.39", "-Camera_AddReticle", "1.85",
            "Camera_RemoveReticle", "1", "4", "-Camera_RemoveReticle", "All");

        Assert.Contains("Removed the 1.78 : 1 reticle.", output);
        Assert.Contains("Removed 2 reticles.", output);
        Assert.True(Assert.Single(Session.Watched.m_reticleList).GetIsCameraGate());
    }

    [Fact]
    public void Camera_ToggleReticle_turns_the_gate_off_and_hides_a_reticle()
    {
        string output = Session.Run("-Camera_AddReticle", "2.39", "Camera_ToggleReticle", "1", "3",
            "-Camera_ToggleReticle", "Aspect2_39", "Capture");

        Assert.Contains("The 2.39 : 1 reticle is hidden.", output);
        Assert.False(Session.Watched.GetGateEnabled());
        // With the gate turned off and the only reticle hidden, no rectangle at all is drawn,
        // mattes included.
        Assert.DoesNotContain(Session.Captures(output)[0], line => line.StartsWith("Draw2dRectangle"));
    }

    [Fact]
    public void Camera_SoloReticle_resizes_to_the_reticle_and_SoloOff_or_a_resize_ends_it()
    {
        string output = Session.Run("-Camera_AddReticle", "2.39", "-Camera_SoloReticle", "Aspect2_39", "Capture",
            "-Camera_SoloOff", "Capture", "Camera_SoloReticle", "2", "3", "ViewportSize 1000 500");

        // Soloing 2.39 : 1 keeps the 1600 px width and resizes the height to 1600 / 2.39 ≈ 669.
        Assert.Contains("Perspective (1600x669) ", output);
        Assert.Contains("Solo is off.", output);
        Assert.Contains("Perspective (1600x900) ", output);
        Assert.Contains("Soloing the 2.39 : 1 reticle.", output);
        Assert.Contains("Camera Tools: solo is off (the viewport was resized).", output);
        Assert.Null(Session.Watched.GetSoloReticle());
        // A resize that the host makes during solo ends solo, and the new size is kept rather than
        // restored.
        Assert.Equal(new System.Drawing.Size(1000, 500), Session.ActiveView.Size);
    }

    [Fact]
    public void Camera_Anamorphic_multiplies_the_gate_width_by_the_squeeze()
    {
        // 4.5 is rejected as above the maximum of 4, and 2 is accepted. The empty answer to the
        // second run turns anamorphic off.
        string output = Session.Run("Camera_ToggleDisplay", "-Camera_Anamorphic", "4.5", "2", "Capture", "-Camera_Anamorphic", "");

        Assert.Contains("The number must be at most 4.", output);
        Assert.Contains("Anamorphic is on, 2.0x squeeze.", output);
        // A 2x squeeze makes the gate 49.78 by 18.66 mm, about 2.67 : 1, which is wider than the
        // viewport. The gate therefore fills the 1600 px width and is 1600 / 2.67 ≈ 600 px high,
        // leaving (900 − 600) / 2 = 150 px above it.
        Assert.Contains("Draw2dRectangle 0,150 1600x600 stroke=250,235,215 thickness=3 fill=0,0,0,0", Session.Captures(output)[0]);
        Assert.Contains("Anamorphic is off (spherical).", output);
        Assert.Equal(24.89, Session.Watched.GetEffectiveGateWidth(), 6);
    }

    [Fact]
    public void Camera_CommonHeadroom_gives_the_reticles_the_top_line_of_the_tallest()
    {
        // Within the 1200 px gate, 1.85 : 1 gives 648 px and 2.39 : 1 gives 502 px. The tallest,
        // at 648 px, is centred at (900 − 648) / 2 = 126, and the shorter one is moved up to share
        // that top line.
        string output = Session.Run("-Camera_AddReticle", "2.39", "-Camera_AddReticle", "1.85", "Camera_CommonHeadroom", "Capture");

        Assert.Contains("Common headroom is on.", output);
        string[] frame = Session.Captures(output)[0];
        Assert.Contains(frame, line => line.StartsWith("Draw2dRectangle 200,126 1200x648 stroke="));
        Assert.Contains(frame, line => line.StartsWith("Draw2dRectangle 200,126 1200x502 stroke="));
    }

    [Fact]
    public void Camera_Lens_sets_the_viewport_lens_to_the_real_lens_times_the_multiplier()
    {
        string output = Session.Run("Camera_Lens", "35", "Capture");

        WatchedViewport watched = Session.Watched;
        Assert.Equal(35.0, watched.GetLensLength(), 6);
        // The gate fills the 16:9 viewport's height: 24 mm of sensor height over the gate's 18.66.
        Assert.Equal(24 / 18.66, watched.GetLensMultiplier(), 6);
        // 35 × 24 / 18.66 ≈ 45.02 mm is what the viewport itself is given.
        Assert.Equal(35.0 * watched.GetLensMultiplier(), Session.ActiveView.ActiveViewport.Camera35mmLensLength, 6);
        Assert.Contains(Session.Captures(output)[0], line => line.StartsWith("Draw2dText \"Lens: 35.0mm\""));
    }

    [Fact]
    public void Camera_Height_measures_above_the_mesh_below_draws_the_line_and_moves_camera_and_target()
    {
        // s_level is static and outlives a single run, so it is cleared first. Otherwise a Level
        // answer left over from another test would level the camera in the first part of this one.
        typeof(Camera_Height).GetField("s_level", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);

        // The box top is at z = 10 and the camera at z = 40, 30 above it. Asking for 20 moves the
        // camera down 10, and the target moves by the same −10, from z = 0 to z = −10.
        string output = Session.Run("MeshBox", "-50,-50,0", "50,50,10", "PlaceCamera", "0,-20,40", "0,100,0",
            "Camera_Height", "Capture", "20");

        Assert.Contains("Camera height (currently 30.00 mm above the highest object below)", output);
        Assert.Contains("  DrawLine 0,-20,40 0,-20,10 color=255,0,0 thickness=2", output);
        Assert.Contains("Camera height is now 20.00 mm.", output);
        var viewport = Session.ActiveView.ActiveViewport;
        Assert.Equal(new Point3d(0, -20, 30), viewport.CameraLocation);
        Assert.Equal(new Point3d(0, 100, -10), viewport.CameraTarget);

        // With Level, a height of 25 above the box top puts the camera at z = 35. The target is
        // brought to the same z, and up is set back to Z.
        Session.Run("MeshBox", "-50,-50,0", "50,50,10", "PlaceCamera", "0,-20,40", "0,100,0", "Camera_Height", "Level", "25");
        viewport = Session.ActiveView.ActiveViewport;
        Assert.Equal(new Point3d(0, -20, 35), viewport.CameraLocation);
        Assert.Equal(35, viewport.CameraTarget.Z, 9);
        Assert.Equal(Vector3d.ZAxis, viewport.CameraUp);
    }

    [Fact]
    public void Camera_Level_puts_the_target_at_camera_height_and_up_along_the_normal()
    {
        var host = Session.Start("PlaceCamera\n-80,-100,50\n0,0,0\nCamera_Level\n");
        var viewport = Session.ActiveView.ActiveViewport;
        // A tilted up vector is set before the queued script runs, so Camera_Level has to reset it
        // to Z.
        viewport.CameraUp = new Vector3d(0, 1, 1);
        host.Run();

        Assert.Equal(new Point3d(-80, -100, 50), viewport.CameraLocation);
        Assert.Equal(50, viewport.CameraTarget.Z, 9);
        // Levelling keeps the camera-to-target distance, √(80² + 100² + 50²) = √18900 ≈ 137.48.
        Assert.Equal(Math.Sqrt(80 * 80 + 100 * 100 + 50 * 50), viewport.CameraLocation.DistanceTo(viewport.CameraTarget), 9);
        Assert.Equal(Vector3d.ZAxis, viewport.CameraUp);
    }

    [Fact]
    public void Camera_Lock_holds_height_and_level_while_navigating_and_draws_the_lock_text()
    {
        // The empty answer closes the option prompt with Height and Level locked. The later
        // PlaceCamera at z = 80 is then held at the locked height of 50, which the default camera
        // at (−80, −100, 50) had.
        string output = Session.Run("Camera_Lock", "Height", "Level", "", "PlaceCamera", "-80,-100,80", "0,0,0", "Capture");

        var viewport = Session.ActiveView.ActiveViewport;
        Assert.Equal(50, viewport.CameraLocation.Z, 9);
        Assert.Equal(50, viewport.CameraTarget.Z, 9);
        Assert.Contains(Session.Captures(output)[0], line => line.StartsWith("Draw2dText \"Locked: Height 50.00 mm, Level\""));
    }

    [Fact]
    public void Camera_SmartTarget_aims_at_the_picked_point_in_perspective_and_parallel_views()
    {
        Session.Run("Camera_SmartTarget", "10,10,10", "SetActiveViewport Top", "Camera_SmartTarget", "10,20,0");

        var perspective = Session.View("Perspective").ActiveViewport;
        Assert.Equal(new Point3d(10, 10, 10), perspective.CameraTarget);
        Assert.Equal(new Point3d(-80, -100, 50), perspective.CameraLocation);
        var top = Session.View("Top").ActiveViewport;
        Assert.Equal(new Point3d(10, 20, 0), top.CameraTarget);
        // In the parallel Top view the camera moves with the target and stays 100 above it, while
        // the perspective camera keeps its place.
        Assert.Equal(new Point3d(10, 20, 100), top.CameraLocation);
    }

    [Fact]
    public void Camera_SmartTargetPlane_moves_the_target_along_the_line_of_sight_and_previews_the_plane()
    {
        // The camera at (0, −100, 0) looks along +Y. The pick (5, 50, 7) projects onto that line
        // of sight at (0, 50, 0), 150 from the camera. The second pick lies behind the camera and
        // is refused, so the target stays put.
        string output = Session.Run("PlaceCamera", "0,-100,0", "0,0,0", "Camera_SmartTargetPlane", "5,50,7",
            "Camera_SmartTargetPlane", "0,-150,0");

        Assert.Contains(output.Split('\n'), line => line.StartsWith("  DrawPolyline "));
        Assert.Contains("  DrawPoint 0,50,0 RoundSimple radius=5 color=255,0,0", output);
        Assert.Contains("Target distance is now 150.00 mm.", output);
        Assert.Contains("That point is behind the camera, so the target can't go there.", output);
        Assert.Equal(new Point3d(0, 50, 0), Session.ActiveView.ActiveViewport.CameraTarget);
    }

    [Fact]
    public void Camera_ViewportText_edits_the_text_in_a_dialog_and_scripted_toggles_it()
    {
        // A fresh temp file name is used so that Save and Open touch no earlier file.
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".3dm");
        string output = Session.Run("Camera_Lens", "24",
            "Camera_ViewportText", "1=4", "2", "11", "Capture",
            "Camera_ViewportText", "7", "3={Lens} [[1/2]]", "4", "11", "Capture",
            "Camera_ViewportText", "1=2", "2", "12", "Capture",
            "Camera_ViewportText", "10", "11", "Save " + file, "Open " + file,
            "-Camera_ViewportText");

        List<string[]> frames = Session.Captures(output);
        Assert.Contains(frames[0], line => line.StartsWith("Draw2dText \"Lens mult: 1.29\""));
        // {Lens} is replaced by the 24 mm lens, and [[1/2]] is drawn as a superscript fraction.
        Assert.Contains(frames[1], line => line.StartsWith("Draw2dText \"24.0mm ¹⁄₂\""));
        // The third dialog, closed with 12 rather than 11, changes nothing that is drawn.
        Assert.Equal(frames[1], frames[2]);
        // This is checked on the document reopened from the file, so the setting must survive Save
        // and Open.
        Assert.True(ViewportTextDefaults.Get(RhinoDoc.ActiveDoc).Get(ViewportTextKind.LensMultiplier).Show);
        Assert.Contains("Viewport text is off.", output);
    }

    [Fact]
    public void Camera_ExportCurrentCamera_prints_the_file_information_and_echoes_the_name()
    {
        string output = Session.Run("-Camera_ExportCurrentCamera", "shot");

        Assert.Contains("Doc file info: Template file used '', Doc path '', Doc Name ''", output);
        // The answer shot is resolved against the current directory with .xml added. The name is
        // only echoed, and no file is written.
        string name = Path.Combine(Environment.CurrentDirectory, "shot.xml");
        Assert.Contains("Filename: " + name, output);
        Assert.False(File.Exists(name));
    }
}
