/*
 * Calls the viewport-level API directly on a fresh session's active view, a 1600 × 900
 * Perspective, to check the geometry and state rules the commands and panel rest on. The numbers
 * come from the default 24.89 × 18.66 mm gate (aspect ≈ 1.334), which pillarboxes to 1200 × 900 at
 * x = 200 in that view. Most tests watch the view through WatchPerspective, while the
 * CheckViewport test builds the watch list through CheckViewport itself.
 */
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Xunit;
using static CameraTools.WatchedViewports;

namespace CameraTools.Tests;

// The rules the commands and the panel rest on: which views are watched, the gate and lens, solo, locks, settings
// and the reticles' rectangles.
public class ViewportRuleTests
{
    /// <summary>
    /// Watches the active Perspective view without the commands, so a test starts from one watched
    /// view with the default gate.
    /// </summary>
    private static WatchedViewport WatchPerspective()
    {
        Session.Start();
        var watched = new WatchedViewport(Session.ActiveView);
        watchList.Add(watched);
        return watched;
    }

    [Fact]
    public void CheckViewport_acts_on_new_watched_unwatched_and_parallel_views()
    {
        Session.Start();
        RhinoDoc doc = RhinoDoc.ActiveDoc;
        // Return codes: -1 for an unwatched view with nothing to do, the watch-list index once the
        // view is watched, and -2 for a parallel view.
        Assert.Equal(-1, CheckViewport(maskDrawStatus.NoAction));
        Assert.Equal(0, CheckViewport(maskDrawStatus.CheckAndAdd));
        Assert.Equal(0, CheckViewport(maskDrawStatus.Disable));
        Assert.False(watchList[0].GetMaskStatus());
        // Toggle turns the mask on, and a second CheckAndAdd leaves it on.
        Assert.Equal(0, CheckViewport(maskDrawStatus.Toggle));
        Assert.True(watchList[0].GetMaskStatus());
        Assert.Equal(0, CheckViewport(maskDrawStatus.CheckAndAdd));
        Assert.True(watchList[0].GetMaskStatus());
        // Enabling a view whose mask is off starts the event watcher again.
        Assert.Equal(0, CheckViewport(maskDrawStatus.Disable));
        // The watcher is switched off here so that Enable must be what starts it again.
        CameraEventHandler.Instance.SetEventWatcher(false);
        Assert.Equal(0, CheckViewport(maskDrawStatus.Enable));
        Assert.True(CameraEventHandler.Instance.mb_HandlerActive);
        Assert.Equal(0, CheckViewport(maskDrawStatus.Disable));

        var second = new RhinoView(doc, "Camera 2", true, new Point3d(0, -50, 10), new Point3d(0, 0, 10), Vector3d.ZAxis);
        doc.Views.Add(second);
        doc.Views.ActiveView = second;
        Assert.Equal(-1, CheckViewport(maskDrawStatus.NoAction));
        // Disable on an unwatched view does not add it.
        Assert.Equal(-1, CheckViewport(maskDrawStatus.Disable));
        // CheckAndAdd appends the new view at index 1 with its mask off.
        Assert.Equal(1, CheckViewport(maskDrawStatus.CheckAndAdd));
        Assert.False(watchList[1].GetMaskStatus());
        // With no mask drawing, the new view leaves the watched views' events followed.
        Assert.True(CameraEventHandler.Instance.mb_HandlerActive);
        Assert.Equal(1, CheckViewport(maskDrawStatus.Enable));
        Assert.True(watchList[1].GetMaskStatus());

        doc.Views.ActiveView = Session.View("Top");
        // Top is a parallel view: -2 is returned and the watch list is untouched.
        Assert.Equal(-2, CheckViewport(maskDrawStatus.Toggle));
        Assert.Equal(2, watchList.Count);

        RemoveViewport(second.ActiveViewportID);
        Assert.Equal(Session.View("Perspective").ActiveViewportID, Assert.Single(watchList).GetViewportID());
        // A view from a newly created document is removed by CheckAndRemoveViewports, which
        // returns the count removed.
        watchList.Add(new WatchedViewport(RhinoDoc.CreateNew().Views.ActiveView));
        Assert.Equal(1, CheckAndRemoveViewports());
    }

    [Fact]
    public void ComputeGateLayout_pillarboxes_letterboxes_and_sizes_off_the_widest_mask_with_the_gate_off()
    {
        WatchedViewport watched = WatchPerspective();
        double gateAspect = 24.89 / 18.66;

        // The gate is pillarboxed: full 900 height and a width of 900 × 1.334 ≈ 1200.
        WatchedViewport.GateLayout layout = watched.ComputeGateLayout();
        Assert.Equal(900, layout.Height, 6);
        Assert.Equal(900 * gateAspect, layout.Width, 3);

        Session.ActiveView.Size = new Size(1000, 1000);
        // In a square view the gate is wider than the view, so it letterboxes to width 1000 and
        // height ≈ 750.
        layout = watched.ComputeGateLayout();
        Assert.Equal(1000, layout.Width, 6);
        Assert.Equal(1000 / gateAspect, layout.Height, 3);

        Session.ActiveView.Size = new Size(1600, 900);
        watched.AddReticle(2.39f, Eto.Drawing.Colors.Red, 1, true, Eto.Drawing.Colors.Gray);
        // With the gate off, the width fills 1600 at the gate's aspect, giving a height of 1600 /
        // 1.334 ≈ 1199.5, taller than the view.
        watched.SetGateEnabled(false);
        layout = watched.ComputeGateLayout();
        Assert.Equal(1600, layout.Width, 6);
        Assert.Equal(1600 / gateAspect, layout.Height, 3);
    }

    [Fact]
    public void Lens_multiplier_reads_an_outside_zoom_and_drives_the_viewport_after_a_change_here()
    {
        WatchedViewport watched = WatchPerspective();
        RhinoViewport viewport = Session.ActiveView.ActiveViewport;
        // The viewport's 35 mm-equivalent length is divided by 24 / 18.66 ≈ 1.286, so 50 reads as
        // ≈ 38.88.
        double multiplier = 24 / 18.66;

        Assert.Equal(50 / multiplier, watched.GetLensLength(), 4);
        // A zoom made outside the plug-in is read on the next update: 70 becomes ≈ 54.43.
        viewport.Camera35mmLensLength = 70;
        watched.UpdateLensMultiplier();
        Assert.Equal(70 / multiplier, watched.GetLensLength(), 4);

        // After a lens is set here, the update drives the viewport instead: 35 × 1.286 ≈ 45.01.
        watched.SetLensLength(35);
        watched.UpdateLensMultiplier();
        Assert.Equal(35, watched.GetLensLength(), 6);
        Assert.Equal(35 * multiplier, viewport.Camera35mmLensLength, 4);
    }

    [Fact]
    public void Anamorphic_multiplies_the_gate_width_only_while_on()
    {
        WatchedViewport watched = WatchPerspective();
        // The squeeze is stored but not applied while anamorphic is off.
        watched.SetAnamorphicSqueeze(1.5);
        Assert.Equal(24.89, watched.GetEffectiveGateWidth(), 6);
        watched.SetAnamorphic(true);
        // With anamorphic on, 24.89 × 1.5 = 37.335 mm, and the aspect becomes 37.335 / 18.66 ≈
        // 2.001.
        Assert.Equal(24.89 * 1.5, watched.GetEffectiveGateWidth(), 5);
        Assert.Equal(24.89 * 1.5 / 18.66, watched.GetGateAspect(), 5);
    }

    [Fact]
    public void Solo_resizes_to_the_aspect_EndSolo_restores_the_size_and_a_resize_ends_it()
    {
        WatchedViewport watched = WatchPerspective();
        watched.AddReticle(2.39f, Eto.Drawing.Colors.Red, 1, true, Eto.Drawing.Colors.Gray);
        Reticle gate = watched.GetGateReticle();
        Reticle reticle = watched.m_reticleList[1];

        // Solo resizes the view to the reticle's aspect at full width: 1600 / 2.39 ≈ 669.
        watched.Solo(reticle);
        Assert.Equal(new Size(1600, 669), Session.ActiveView.Size);
        Assert.False(gate.GetVisible());
        // The gate is hidden during solo, but its normal visibility is kept for EndSolo.
        Assert.True(watched.GetNormalVisible(gate));
        watched.EndSolo(true);
        Assert.Equal(new Size(1600, 900), Session.ActiveView.Size);
        Assert.True(gate.GetVisible());

        watched.Solo(reticle);
        // CheckSoloSize returns false while the view still has the solo size.
        Assert.False(watched.CheckSoloSize());
        // Any other size ends the solo, keeps the new size and shows the gate again.
        Session.ActiveView.Size = new Size(1200, 700);
        Assert.True(watched.CheckSoloSize());
        Assert.Null(watched.GetSoloReticle());
        Assert.True(gate.GetVisible());
        Assert.Equal(new Size(1200, 700), Session.ActiveView.Size);
    }

    [Fact]
    public void EnforceLocks_restores_height_levels_the_view_and_pushes_the_target_out()
    {
        WatchedViewport watched = WatchPerspective();
        RhinoViewport viewport = Session.ActiveView.ActiveViewport;

        watched.SetLockHeight(true);
        // The camera is moved to z = 80, and the height lock brings it back to 50 by moving camera
        // and target down 30 together, keeping the view direction.
        viewport.SetCameraLocations(new Point3d(0, 0, 0), new Point3d(-80, -100, 80));
        Assert.True(watched.EnforceLocks());
        Assert.Equal(new Point3d(-80, -100, 50), viewport.CameraLocation);
        Assert.Equal(new Point3d(0, 0, -30), viewport.CameraTarget);

        watched.SetLockHeight(false);
        viewport.SetCameraLocations(new Point3d(0, 0, 0), new Point3d(-80, -100, 50));
        // Level lock raises the target to the camera's z = 50 and keeps the distance √(80² + 100²
        // + 50²).
        watched.SetLockLevel(true);
        Assert.Equal(50, viewport.CameraTarget.Z, 9);
        Assert.Equal(Math.Sqrt(80 * 80 + 100 * 100 + 50 * 50), viewport.CameraLocation.DistanceTo(viewport.CameraTarget), 9);

        // SceneSize is invalidated so the new 30 × 40 mesh is counted.
        RhinoDoc.ActiveDoc.Objects.Add(Mesh.CreateFromBox(new Point3d(0, 0, 0), new Point3d(30, 40, 0)));
        SceneSize.Invalidate();
        // The target is set 1 unit from the camera, and EnforceLocks pushes it out to 5.
        viewport.SetCameraLocations(new Point3d(-79, -100, 50), new Point3d(-80, -100, 50));
        Assert.True(watched.EnforceLocks());
        Assert.Equal(5, viewport.CameraLocation.DistanceTo(viewport.CameraTarget), 9);

        // Nested suspensions: the locks come back once, when the outer one ends.
        using (CameraLocks.Suspend(RhinoDoc.ActiveDoc))
        {
            IDisposable inner = CameraLocks.Suspend(RhinoDoc.ActiveDoc);
            viewport.SetCameraLocations(new Point3d(0, 0, 0), new Point3d(-80, -100, 50));
            // Ending the inner suspension while the outer still holds runs no lock, so the target
            // stays at the origin.
            inner.Dispose();
            Assert.Equal(new Point3d(0, 0, 0), viewport.CameraTarget);
        }
        // Ending the outer suspension applies level lock again, bringing the target back to z =
        // 50.
        Assert.Equal(50, viewport.CameraTarget.Z, 9);
    }

    [Fact]
    public void Settings_round_trip_keeps_reticles_lens_and_the_visibility_from_before_solo()
    {
        WatchedViewport watched = WatchPerspective();
        watched.AddReticle(2.39f, Eto.Drawing.Colors.Red, 2, true, Eto.Drawing.Colors.Gray);
        watched.AddReticle(1.85f, Eto.Drawing.Colors.Blue, 1, false, Eto.Drawing.Colors.Gray);
        // Index 1 is hidden and index 2 is soloed; the restored list shows 1.85 then 2.39 even
        // though they were added in the opposite order.
        watched.m_reticleList[1].SetVisible(false);
        watched.SetLensLength(35);
        watched.SetAnamorphicSqueeze(1.5);
        watched.SetAnamorphic(true);
        watched.SetCommonHeadroom(true);
        watched.Solo(watched.m_reticleList[2]);

        // The settings are taken during solo, while the gate is hidden.
        ViewportSettings settings = watched.GetSettings();
        watched.EndSolo(true);
        var restored = new WatchedViewport(Session.ActiveView);
        restored.ApplySettings(settings);

        // The saved visibility is the one from before solo: gate shown, 1.85 hidden and 2.39
        // shown.
        Assert.Equal(new[] { true, false, true }, restored.m_reticleList.Select(r => r.GetVisible()));
        Assert.Equal(new[] { 1.85f, 2.39f }, restored.m_reticleList.Skip(1).Select(r => r.GetAspect()));
        Assert.Equal(35, restored.GetLensLength(), 6);
        Assert.True(restored.GetIsAnamorphic());
        Assert.Equal(1.5f, restored.GetAnamorphicSqueeze());
        Assert.True(restored.GetIsCommonHeadroom());
    }

    [Fact]
    public void Reticle_fits_the_gate_with_four_mattes_an_inset_safe_frame_and_a_common_top()
    {
        WatchedViewport watched = WatchPerspective();
        watched.AddReticle(1.0f, Eto.Drawing.Colors.Red, 1, true, Eto.Drawing.Colors.Gray);
        watched.AddReticle(2.39f, Eto.Drawing.Colors.Red, 1, true, Eto.Drawing.Colors.Gray);
        watched.UpdateReticles();
        Reticle square = watched.m_reticleList[1], wide = watched.m_reticleList[2];

        // The rects are the reticle, left, right, top and bottom mattes: a 900 × 900 square
        // centred in the gate leaves 150 px side mattes and zero-height top and bottom.
        Assert.Equal(new[] { new Rectangle(350, 0, 900, 900), new Rectangle(200, 0, 150, 900), new Rectangle(1250, 0, 150, 900), new Rectangle(200, 0, 1200, 0), new Rectangle(200, 900, 1200, 0) },
            square.GetReticleRects(watched));
        // 1200 / 2.39 ≈ 502 tall, leaving (900 − 502) / 2 = 199 above and below, with zero-width
        // side mattes.
        Assert.Equal(new[] { new Rectangle(200, 199, 1200, 502), new Rectangle(200, 0, 0, 900), new Rectangle(1400, 0, 0, 900), new Rectangle(200, 0, 1200, 199), new Rectangle(200, 701, 1200, 199) },
            wide.GetReticleRects(watched));

        // 90% coverage insets all four sides by the same 25 px: 1200 becomes 1150 and 502 becomes
        // 452.
        wide.SetSafeFrameCoverage(90);
        Assert.Equal(new Rectangle(225, 224, 1150, 452), wide.GetSafeFrameRect());
        // Coverage above 100 means no safe frame, and coverage below 50 is raised to 50.
        wide.SetSafeFrameCoverage(120);
        Assert.False(wide.HasSafeFrame());
        wide.SetSafeFrameCoverage(30);
        Assert.Equal(50, wide.GetSafeFrameCoverage());

        // Common headroom pins the top to the gate top, so the bottom matte grows to 900 − 502 =
        // 398.
        watched.SetCommonHeadroom(true);
        Assert.Equal(0, wide.GetTop());
        Assert.Equal(new Rectangle(200, 502, 1200, 398), wide.GetReticleRects(watched)[4]);
        // A top far past the gate still leaves the bottom at the gate's 900.
        wide.AlignTop(10000, watched.GetGatePixelRect(), watched.GetGatePixelRect());
        Assert.Equal(900, wide.GetBottom());
    }

    [Fact]
    public void Reticle_ApplySettings_takes_the_legacy_thirds_flag_and_clamps_but_the_gate_keeps_its_aspect()
    {
        var reticle = new Reticle(2.0f, Eto.Drawing.Colors.Red);
        // The legacy Thirds flag becomes Dots, and coverage 20 and line weight −3 clamp to 50 and
        // 0.
        reticle.ApplySettings(new ReticleSettings { Aspect = 1.5f, Thirds = true, SafeFrameCoverage = 20, LineWeight = -3 });
        Assert.Equal(ThirdsMarkers.Dots, reticle.GetThirds());
        Assert.Equal(1.5f, reticle.GetAspect());
        Assert.Equal(50, reticle.GetSafeFrameCoverage());
        Assert.Equal(0, reticle.GetReticleLineWeight());
        // An explicit ThirdsMarkers value wins over the legacy flag, and the out-of-range 9 reads
        // as Off.
        reticle.ApplySettings(new ReticleSettings { Thirds = true, ThirdsMarkers = (int)ThirdsMarkers.Lines });
        Assert.Equal(ThirdsMarkers.Lines, reticle.GetThirds());
        reticle.ApplySettings(new ReticleSettings { ThirdsMarkers = 9 });
        Assert.Equal(ThirdsMarkers.Off, reticle.GetThirds());

        var gate = new GateReticle();
        gate.SetAspect(1.33f);
        // The gate keeps the aspect given by SetAspect and ignores a saved Aspect.
        gate.ApplySettings(new ReticleSettings { Aspect = 5 });
        Assert.Equal(1.33f, gate.GetAspect());
    }
}
