/*
 * Exercises the School Graph & Table and Graph 3D surfaces through their view models, each opened
 * the way the School rail opens it and then paired with a new canvas. The 2D tests write y1 = x²
 * and y2 = 2x + 1 into the function rows. They then drive tracing, zoom, solving and the table,
 * reading results from both the view model and the attached canvas. The 3D tests start from the
 * opening scene and edit surfaces, solids, camera presets and trace, checking the meshes the view
 * model rebuilds after each change.
 */
using Meldero.Desktop.Controls.Plot;
using Meldero.Desktop.Controls.Plot3D;
using Meldero.Desktop.Input;
using Meldero.Desktop.Tape;
using Meldero.Desktop.ViewModels;
using Meldero.Desktop.ViewModels.School;
using Xunit;

namespace Meldero.Tests.Desktop;

public sealed class SchoolGraphTests
{
    /// <summary>The surface as the School rail opens it.</summary>
    private static T Open<T>(SchoolSurfaceKind kind)
    {
        // A new tape session per call keeps each test's surface apart from every other test's.
        var school = new SchoolModeViewModel(new DesktopTapeSession(), new DisplayFormatSettings());
        // Single throws unless exactly one rail item has the kind, so a missing or doubled surface
        // fails here rather than at the cast.
        school.NavigateToCommand.Execute(school.RailItems.Single(i => i.Kind == kind));
        return (T)school.ActiveSurfaceContent!;
    }

    /// <summary>Graph &amp; Table with y1 = x² and y2 = 2x + 1, drawn on a canvas.</summary>
    private static (SchoolGraphViewModel Vm, PlotCanvas Canvas) Graph()
    {
        var vm = Open<SchoolGraphViewModel>(SchoolSurfaceKind.GraphTable);
        var canvas = new PlotCanvas { Viewport = vm.Viewport };
        vm.AttachCanvas(canvas);
        vm.Functions[0].Expression = "x²";
        vm.Functions[1].Expression = "2x + 1";
        canvas.Series = vm.Series;
        return (vm, canvas);
    }

    /// <summary>
    /// Rounding to nine places lets exact expected roots such as 1 ± √2 compare equal despite
    /// floating-point noise in the solved values.
    /// </summary>
    private static double[] Xs(SchoolGraphViewModel vm) => vm.Marks.Select(p => Math.Round(p.X, 9)).ToArray();

    [Fact]
    public void Both_rows_draw_and_a_row_switches_off_and_on()
    {
        var (vm, _) = Graph();
        Assert.Equal(2, vm.Series.Count);
        // The sampled point of y1 at x = 2 must read 2² = 4, to nine places.
        Assert.Equal(4, vm.Series[0].Points.First(p => Math.Abs(p.X - 2) < 1e-9).Y, 9);

        // Switching a row off removes its series, and switching it on draws it again.
        vm.Functions[1].IsEnabled = false;
        Assert.Single(vm.Series);
        vm.Functions[1].IsEnabled = true;
        Assert.Equal(2, vm.Series.Count);
    }

    [Fact]
    public void Trace_reads_a_point_and_the_canvas_marks_it()
    {
        var (vm, canvas) = Graph();
        vm.SetToolCommand.Execute(GraphToolMode.Trace);
        Assert.Equal(PlotTool.Trace, canvas.Tool);

        // At x = 1.5, y1 = 1.5² = 2.25, which both the readout text and the canvas trace point
        // report.
        vm.TraceAt(1.5);
        Assert.Equal("y1:  x = 1.5   y = 2.25", vm.TraceText);
        Assert.Equal(2.25, canvas.TracePoint!.Value.Y, 2);
        // Next curve moves the trace from y1 to y2.
        vm.NextCurveCommand.Execute(null);
        Assert.StartsWith("y2:", vm.TraceText);
    }

    [Fact]
    public void Zoom_in_and_out_about_the_centre()
    {
        var (vm, _) = Graph();
        vm.ZoomInCommand.Execute(null);
        // Zooming in gives the window −5..5, and the first sampled point of y1 sits on the new
        // left edge.
        Assert.Equal((-5, 5), (vm.Viewport.XMin, vm.Viewport.XMax));
        Assert.Equal(-5, vm.Series[0].Points[0].X);
        vm.ZoomOutCommand.Execute(null);
        // Two zoom-outs take ±5 to ±20, so each step doubles the half-width about the centre.
        vm.ZoomOutCommand.Execute(null);
        Assert.Equal((-20, 20), (vm.Viewport.XMin, vm.Viewport.XMax));
    }

    [Fact]
    public void G_solve_finds_roots_at_a_level_and_intersections()
    {
        var (vm, _) = Graph();
        vm.SolveLevel = 1;
        // At level 1, x² = 1 gives x = −1 and x = 1.
        vm.SolveRootsCommand.Execute(null);
        Assert.Equal([-1, 1], Xs(vm));

        // x² = 2x + 1 rearranges to x² − 2x − 1 = 0, whose roots are 1 ± √2, about −0.414 and
        // 2.414.
        vm.SolveIntersectionsCommand.Execute(null);
        Assert.Equal([Math.Round(1 - Math.Sqrt(2), 9), Math.Round(1 + Math.Sqrt(2), 9)], Xs(vm));
        Assert.Contains("y1 = y2", vm.SolveText);

        // A box drawn on the canvas solves the last kind in its range only.
        vm.Solve(0, 5);
        // Only 2.414 lies inside 0..5, so the negative intersection is dropped.
        Assert.Equal([Math.Round(1 + Math.Sqrt(2), 9)], Xs(vm));
    }

    [Fact]
    public void The_table_lists_x_and_y_for_each_drawn_row()
    {
        var (vm, _) = Graph();
        vm.SetToolCommand.Execute(GraphToolMode.Table);
        Assert.True(vm.IsTable);
        // Values in the table use the typographic minus sign −, not a hyphen; the first y1 row is
        // x = −3, y = 9.
        Assert.Equal(["y1", "y2"], vm.Tables.Select(t => t.Label));
        Assert.Equal(("−3", "9"), (vm.Tables[0].Rows[0].X, vm.Tables[0].Rows[0].Y));
        // Stepping by 1 from −3, row 5 is x = 2, and y2 = 2·2 + 1 = 5.
        Assert.Equal(("2", "5"), (vm.Tables[1].Rows[5].X, vm.Tables[1].Rows[5].Y));

        vm.TableStep = 0.5;
        // With step 0.5, row 1 is x = −2.5, and y2 = −5 + 1 = −4.
        Assert.Equal(("−2.5", "−4"), (vm.Tables[1].Rows[1].X, vm.Tables[1].Rows[1].Y));
    }

    [Fact]
    public void A_row_that_does_not_parse_shows_its_error_and_draws_nothing()
    {
        var (vm, _) = Graph();
        // An expression cut off after an operator reports an error, while the other two rows keep
        // drawing.
        vm.Functions[2].Expression = "3x +";
        Assert.True(vm.Functions[2].HasError);
        Assert.False(string.IsNullOrEmpty(vm.Functions[2].ErrorMessage));
        Assert.Equal(2, vm.Series.Count);

        vm.Functions[2].Expression = "t + 1";
        // An unknown name such as t is named in the message.
        Assert.Contains("t", vm.Functions[2].ErrorMessage);

        vm.Functions[2].Expression = string.Empty;
        // Clearing the row clears its error as well.
        Assert.False(vm.Functions[2].HasError);
    }

    /// <summary>Graph 3D as the rail opens it, its canvas attached.</summary>
    private static (SchoolGraph3DViewModel Vm, Plot3DCanvas Canvas) Graph3D()
    {
        var vm = Open<SchoolGraph3DViewModel>(SchoolSurfaceKind.Graph3D);
        var canvas = new Plot3DCanvas();
        vm.AttachCanvas(canvas);
        return (vm, canvas);
    }

    [Fact]
    public void The_3d_opening_scene_holds_the_saddle_and_a_sphere()
    {
        var (vm, _) = Graph3D();
        Assert.Equal([Graph3DSceneItemKind.Surface, Graph3DSceneItemKind.Primitive], vm.SceneItems.Select(i => i.Kind));
        Assert.Equal(Graph3DPrimitiveKind.Sphere, vm.SceneItems[1].PrimitiveKind);
        // The opening surface is sampled on a 48 by 48 grid, one face per cell.
        Assert.Equal(48 * 48, vm.Scene[0].Faces.Count);
    }

    [Fact]
    public void A_surface_is_sampled_over_the_range_and_grid()
    {
        var (vm, _) = Graph3D();
        vm.Surfaces[0].Expression = "x² − y²";
        vm.XMin = -3;
        vm.XMax = 3;
        vm.GridResolution = 6;
        var mesh = vm.Scene[0];
        // Six cells each way give 36 faces over 7 by 7 vertices, indexed as x step × 7 + y step.
        Assert.Equal(36, mesh.Faces.Count);
        // Vertex 0 is x = −3, y = −2, so z = 9 − 4 = 5; y spans −2..2 here.
        Assert.Equal(new Vec3(-3, -2, 5), mesh.Vertices[0 * 7 + 0]);
        // x step 3 of 6 from −3 is 0 and y step 6 is 2, giving z = 0 − 4 = −4.
        Assert.Equal(new Vec3(0, 2, -4), mesh.Vertices[3 * 7 + 6]);

        vm.GridResolution = 100;
        // The grid resolution is clamped, so 100 becomes 64.
        Assert.Equal(64, vm.GridResolution);
    }

    [Fact]
    public void Solids_are_added_and_edited()
    {
        var (vm, _) = Graph3D();
        vm.AddPrimitiveCommand.Execute(Graph3DPrimitiveKind.Plane);
        var plane = vm.Primitives[^1];
        // A new plane becomes the selected primitive and the third scene item.
        Assert.Same(plane, vm.SelectedPrimitive);
        Assert.True(plane.IsSelected);
        Assert.Equal(3, vm.SceneItems.Count);

        // With P2Z at 0 the plane drops out of the scene; changing P2X brings it back.
        plane.P2Z = 0;
        Assert.Equal(2, vm.SceneItems.Count);
        plane.P2X = 1;
        Assert.Equal(3, vm.SceneItems.Count);

        var sphere = vm.Primitives[0];
        sphere.Scalar1 = 2;
        var top = vm.SceneItems.Single(i => i.PrimitiveKind == Graph3DPrimitiveKind.Sphere).Mesh.Vertices[0];
        // The first sphere vertex sits at z = 2.4 + Scalar1, so setting 2 puts it at 4.4.
        Assert.Equal(2.4 + 2, top.Z, 9);
        vm.RemovePrimitiveCommand.Execute(sphere);
        Assert.DoesNotContain(vm.SceneItems, i => i.PrimitiveKind == Graph3DPrimitiveKind.Sphere);
        // The selected plane, renumbered by the removal, stays the one selected.
        Assert.Same(vm.Primitives[^1], vm.SelectedPrimitive);
    }

    [Fact]
    public void Presets_turn_the_canvas_camera_and_the_switches_flip()
    {
        var (vm, canvas) = Graph3D();
        IGraph3DCanvasBridge bridge = canvas;
        vm.SelectPresetCommand.Execute(Camera3DPreset.Top);
        // The Top preset sets the canvas camera to azimuth 0 and elevation 90; moving the azimuth
        // by hand clears the active preset.
        Assert.Equal((0, 90), (bridge.Camera.Azimuth, bridge.Camera.Elevation));
        Assert.Equal(Camera3DPreset.Top, vm.ActivePreset);
        vm.Azimuth = 100;
        Assert.Null(vm.ActivePreset);

        // The toggles are checked against their starting values, so the test holds whichever way
        // they begin.
        var (wire, box) = (vm.ShowWireframe, vm.ShowAxisBox);
        vm.ToggleWireframeCommand.Execute(null);
        vm.ToggleAxisBoxCommand.Execute(null);
        Assert.Equal((!wire, !box), (vm.ShowWireframe, vm.ShowAxisBox));
    }

    [Fact]
    public void Trace_reads_x_y_and_z_on_a_surface()
    {
        var (vm, _) = Graph3D();
        vm.TraceAt(1, 1.5, 0.5);
        Assert.True(vm.HasTrace);
        // The opening surface gives z = 1.5² − 0.5² = 2.25 − 0.25 = 2 here, which fits z = x² −
        // y².
        Assert.Equal(("z1", "1.5", "0.5", "2"), (vm.TraceLabel, vm.TraceX, vm.TraceY, vm.TraceZ));
    }

    [Fact]
    public void A_bad_surface_shows_its_error_and_leaves_the_scene()
    {
        var (vm, _) = Graph3D();
        // A caret with no exponent fails to parse and takes z1 out of the scene.
        vm.Surfaces[0].Expression = "x^ + y";
        Assert.True(vm.Surfaces[0].HasError);
        Assert.DoesNotContain(vm.SceneItems, i => i.Kind == Graph3DSceneItemKind.Surface);

        vm.Surfaces[1].IsEnabled = true;
        vm.Surfaces[1].Expression = "0.6sin(xy) + t";
        Assert.Contains("t", vm.Surfaces[1].ErrorMessage);
        vm.Surfaces[1].Expression = "0.6sin(xy)";
        // With z1 gone, Scene[0] is z2's mesh; its first vertex at x = y = −2 gives xy = 4, so z =
        // 0.6·sin 4.
        Assert.Equal(0.6 * Math.Sin(4), vm.Scene[0].Vertices[0].Z, 9);
    }
}
