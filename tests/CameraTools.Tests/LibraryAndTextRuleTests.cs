/*
 * Calls the rules behind the commands directly, with no panel input. It covers how the camera
 * library orders, matches, adds, imports and restores cameras, how viewport text settings are
 * repaired and placeholders resolved, how typed aspects and numbers parse, how camera height is
 * measured, and how document settings survive XML. Tests that touch the library or the active
 * document call Session.Start first, so each begins from a fresh document and an empty watch list.
 */
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace CameraTools.Tests;

// The rules of the camera library, the viewport text, the typed numbers, the height measure and
// the document's saved settings.
public class LibraryAndTextRuleTests
{
    [Fact]
    public void DefaultOrder_lists_named_makers_first_Generic_last_larger_gates_first_and_SameCamera_allows_rounding()
    {
        // Same maker, so the wider 40 mm gate must sort ahead of the 30 mm one.
        var small = new Camera(30, 20, "ARRI", "Small");
        var large = new Camera(40, 20, "ARRI", "Large");
        var zeiss = new Camera(10, 5, "Zeiss", "Z");
        var generic = new Camera(50, 20, "Generic", "G");
        // Generic comes first and a null sits in the middle, so the sort has to move both.
        var cameras = new List<Camera> { generic, null, zeiss, small, large };
        cameras.Sort(CameraLibrary.DefaultOrder);
        // ARRI by gate size, then Zeiss, then Generic after every named maker, with null at the
        // very end.
        Assert.Equal(new[] { large, small, zeiss, generic, null }, cameras);

        // Maker and name match without case or outer spaces, and gates match once rounded to
        // hundredths: 24.894 becomes 24.89 and 18.656 becomes 18.66.
        Assert.True(CameraLibrary.SameCamera(new Camera(24.89, 18.66, " arri ", "Mini"), new Camera(24.894, 18.656, "ARRI", "mini")));
        // 24.9 against 24.89 differs at the hundredths, so this is a different camera.
        Assert.False(CameraLibrary.SameCamera(new Camera(24.89, 18.66, "ARRI", "Mini"), new Camera(24.9, 18.66, "ARRI", "Mini")));
    }

    [Fact]
    public void Add_Remove_and_Update_refuse_bad_gates_duplicates_and_clashes()
    {
        Session.Start();
        Camera existing = CameraLibrary.Cameras[0];
        // A zero gate width is refused.
        Assert.False(CameraLibrary.Add(new Camera(0, 10, "Test", "Flat")));
        // A clone counts as a duplicate through SameCamera even though it is a different object.
        Assert.False(CameraLibrary.Add(existing.Clone()));

        var mine = new Camera(31.1, 17.3, "Test", "Rule Cam");
        Assert.True(CameraLibrary.Add(mine));
        // Renaming onto another camera's maker, name and gate is a clash and is refused.
        Assert.False(CameraLibrary.Update(mine, existing.Manufacturer, existing.Name, existing.GateWidth, existing.GateHeight));
        Assert.False(CameraLibrary.Update(mine, "Test", "Rule Cam", -1, 10));
        // Same gate with a new name is allowed because nothing else matches it.
        Assert.True(CameraLibrary.Update(mine, "Test", "Renamed", 31.1, 17.3));
        // Remove goes by reference: a clone of the added camera is not found.
        Assert.False(CameraLibrary.Remove(mine.Clone()));
        Assert.True(CameraLibrary.Remove(mine));
        Assert.DoesNotContain(mine, CameraLibrary.Cameras);
    }

    [Fact]
    public void Import_never_displaces_the_default_a_bad_file_adds_nothing_and_Export_reads_back()
    {
        Session.Start();
        Camera defaultCamera = CameraLibrary.DefaultCamera;
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
        // The file holds one new camera flagged as default and a copy of the current default.
        CameraLibrary.WriteFile(file, new[] { new Camera(33.3, 22.2, "Test", "Imported") { IsDefault = true }, defaultCamera.Clone() });

        // Import returns how many cameras it added; the copy of the current default is skipped as
        // a duplicate.
        Assert.Equal(1, CameraLibrary.Import(file, out int skipped));
        Assert.Equal(1, skipped);
        // The imported default flag is ignored, and the same default object stays in place.
        Assert.Same(defaultCamera, CameraLibrary.DefaultCamera);
        Camera imported = CameraLibrary.Cameras.Single(c => c.Name == "Imported");
        Assert.False(imported.IsDefault);

        int count = CameraLibrary.Cameras.Count;
        File.WriteAllText(file, "not a camera library");
        // A file that is not a camera library throws out of Import, and nothing is kept from it.
        Assert.ThrowsAny<Exception>(() => CameraLibrary.Import(file, out _));
        Assert.Equal(count, CameraLibrary.Cameras.Count);

        CameraLibrary.Export(file, new[] { imported });
        Assert.True(CameraLibrary.SameCamera(imported, Assert.Single(CameraLibrary.ReadFile(file))));
        CameraLibrary.Remove(imported);
    }

    [Fact]
    public void Restore_puts_built_in_cameras_back_keeping_added_ones_unless_purging()
    {
        Session.Start();
        // The camera removed below is the first built-in one not flagged default, so the default
        // itself is never removed.
        List<Camera> builtIn = CameraLibrary.ReadDefaults();
        Camera removed = CameraLibrary.Cameras.First(c => CameraLibrary.SameCamera(c, builtIn.First(b => !b.IsDefault)));
        var mine = new Camera(29.9, 15.1, "Test", "Kept");
        CameraLibrary.Add(mine);
        CameraLibrary.Remove(removed);

        // Only the one removed built-in camera is added back, and the added camera is kept and
        // reported as not built in.
        Assert.Equal(1, CameraLibrary.RestoreDefaults());
        Assert.Contains(mine, CameraLibrary.Cameras);
        Assert.Contains(mine, CameraLibrary.GetNonBuiltInCameras());

        // The purge form also drops cameras that aren't built in and reports their count through
        // purged.
        CameraLibrary.RestoreDefaults(true, out int purged);
        Assert.True(purged >= 1);
        Assert.Empty(CameraLibrary.GetNonBuiltInCameras());
        Assert.Equal(builtIn.Count, CameraLibrary.Cameras.Count);
        Assert.Equal("Super 35 (4 perf)", CameraLibrary.DefaultCamera.Name);

        // With nothing to purge, the default moved back onto the built-in one is still saved.
        CameraLibrary.SetDefault(CameraLibrary.Cameras.First(c => !c.IsDefault));
        CameraLibrary.RestoreDefaults(true, out purged);
        Assert.Equal(0, purged);
        // Read from the saved user file, so the restored default is shown to have reached disk.
        Assert.Equal("Super 35 (4 perf)", CameraLibrary.ReadFile(CameraLibrary.UserLibraryPath).Single(c => c.IsDefault).Name);
    }

    [Fact]
    public void Normalize_drops_kindless_and_duplicate_pieces_adds_missing_kinds_and_clamps()
    {
        // Holds an Item with no Kind, two Lens items, two Custom items, out-of-range Size and
        // Padding, an empty FontFace and a document-wide Color.
        string xml = "<CameraTools><DefaultText><Item Show=\"true\" /><Item Kind=\"Lens\" Size=\"4\" />" +
            "<Item Kind=\"Lens\" Size=\"100\" /><Item Kind=\"Custom\"><Text>a</Text></Item><Item Kind=\"Custom\"><Text>b</Text></Item>" +
            "<Size>100</Size><Padding>-5</Padding><FontFace></FontFace><Color>-16776961</Color></DefaultText></CameraTools>";
        ViewportTextSettings settings = CameraToolsDocumentData.FromXml(xml).DefaultText;
        settings.Normalize();

        Assert.DoesNotContain(settings.Items, item => item.Kind == ViewportTextKind.None);
        // Only one Lens item survives, and it ends at MinSize from the first item's Size of 4.
        Assert.Equal(ViewportTextSettings.MinSize, Assert.Single(settings.Items, item => item.Kind == ViewportTextKind.Lens).Size);
        // Custom pieces are the kind allowed to repeat, so both stay.
        Assert.Equal(2, settings.Items.Count(item => item.Kind == ViewportTextKind.Custom));
        // Every kind in the default layout must be present afterwards, added if the XML lacked it.
        foreach (var piece in ViewportTextSettings.CreateDefault().Items)
            Assert.Contains(settings.Items, item => item.Kind == piece.Kind);
        // The document-wide Color is copied onto every item, and LegacyColor is then cleared to 0.
        Assert.All(settings.Items, item => Assert.Equal(System.Drawing.Color.Blue.ToArgb(), item.Color));
        Assert.Equal(0, settings.LegacyColor);
        // Size 100 clamps to MaxSize, Padding -5 to 0, and the empty FontFace falls back to
        // DefaultFont.
        Assert.Equal(ViewportTextSettings.MaxSize, settings.Size);
        Assert.Equal(0, settings.Padding);
        Assert.Equal(ViewportTextSettings.DefaultFont, settings.FontFace);
    }

    [Fact]
    public void CustomText_resolves_placeholders_and_fractions_and_leaves_a_text_tag_as_written()
    {
        Session.Start();
        var watched = new WatchedViewport(Session.ActiveView);
        watched.SetLensLength(24);

        // {Lens} prints one decimal plus "mm", [[a/b]] becomes a fraction with spaces allowed
        // inside, and a %<…>% tag passes through untouched.
        Assert.Equal("24.0mm Spherical ¹⁄₂ ³⁄₁₆ %<Date>%", CustomText.Resolve("{Lens} {LensType} [[1/2]] [[ 3 / 16 ]] %<Date>%", watched, RhinoDoc.ActiveDoc));
        // With no viewport, placeholders stay as typed while fractions still convert.
        Assert.Equal("{Lens} ¹⁄₂", CustomText.Resolve("{Lens} [[1/2]]", null, null));
        Assert.Null(CustomText.Resolve(null, watched, null));
    }

    [Fact]
    public void Typed_aspects_and_numbers_take_ratios_and_refuse_bad_input()
    {
        // A W:H ratio is divided: 16:9 gives 1.777…, while a bare decimal is taken as the aspect
        // itself after trimming.
        Assert.True(ReticleDialog.TryParseAspect("16:9", out double aspect));
        Assert.Equal(16 / 9.0, aspect, 9);
        Assert.True(ReticleDialog.TryParseAspect(" 2.39 ", out aspect));
        Assert.Equal(2.39, aspect, 9);
        // More than two parts, a zero side or plain words are refused.
        Assert.False(ReticleDialog.TryParseAspect("1:2:3", out _));
        Assert.False(ReticleDialog.TryParseAspect("0:1", out _));
        Assert.False(ReticleDialog.TryParseAspect("wide", out _));

        Assert.True(NumberText.TryParse(" 24.5 ", out double number));
        Assert.Equal(24.5, number);
        // Blank text or a unit on its own is refused.
        Assert.False(NumberText.TryParse("  ", out number));
        Assert.False(NumberText.TryParse("mm", out number));
    }

    [Fact]
    public void CameraHeight_measures_down_to_the_highest_mesh_below_or_else_the_CPlane()
    {
        Session.Start();
        RhinoDoc doc = RhinoDoc.ActiveDoc;
        var viewport = Session.ActiveView.ActiveViewport;
        doc.Objects.Add(Mesh.CreateFromBox(new Point3d(-50, -50, 0), new Point3d(50, 50, 10)));

        // SetCameraLocations takes the target first, so the camera sits at (0, 0, 40) above the
        // box top at z = 10: 40 − 10 = 30.
        viewport.SetCameraLocations(new Point3d(0, 100, 40), new Point3d(0, 0, 40));
        Assert.Equal(30, CameraHeight.Measure(doc, viewport, out bool hit, out Point3d ground), 9);
        Assert.True(hit);
        Assert.Equal(new Point3d(0, 0, 10), ground);

        // The camera is at x = 200, beyond the box's ±50, so with nothing below the height falls
        // back to the CPlane at z = 0, giving 40.
        viewport.SetCameraLocations(new Point3d(0, 100, 40), new Point3d(200, 0, 40));
        Assert.Equal(40, CameraHeight.Measure(doc, viewport, out hit), 9);
        Assert.False(hit);
        Assert.Equal(40, CameraHeight.Measure(null, viewport, out hit), 9);
    }

    [Fact]
    public void Document_data_round_trips_through_XML_and_bad_XML_reads_as_nothing()
    {
        var data = new CameraToolsDocumentData { DefaultText = ViewportTextSettings.CreateDefault() };
        data.Viewports.Add(new ViewportSettings { ViewportName = "Perspective", LensLength = 35, Reticles = { new ReticleSettings { Aspect = 2.39f } } });

        CameraToolsDocumentData read = CameraToolsDocumentData.FromXml(data.ToXml());
        Assert.Equal("Perspective", Assert.Single(read.Viewports).ViewportName);
        Assert.Equal(2.39f, Assert.Single(read.Viewports[0].Reticles).Aspect);
        Assert.Equal(data.DefaultText.Items.Count, read.DefaultText.Items.Count);
        // Truncated XML or blank text reads back as null, not as an empty data set.
        Assert.Null(CameraToolsDocumentData.FromXml("<CameraTools><Viewport>"));
        Assert.Null(CameraToolsDocumentData.FromXml(" "));
    }
}
