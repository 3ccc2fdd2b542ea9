/*
 * Tests for the geometry scene. Add calls return results whose Value carries an Id that later
 * objects refer to. Dependent objects recompute when a source is dragged or redefined, and a scene
 * survives a serialization round trip.
 */
using Meldero.Engine.Leibniz.Geometry;
using Xunit;

namespace Meldero.Tests.Leibniz;

public class GeometryTests
{
    [Fact]
    public void SegmentLengthFollowsItsEndpoints()
    {
        var scene = new GeoScene();
        var a = scene.AddFreePoint(new GeoVec2(0m, 0m)).Value;
        var b = scene.AddFreePoint(new GeoVec2(1m, 1m)).Value;
        var segment = scene.AddSegment(a.Id, b.Id).Value;

        Assert.Equal(GeoValidity.Defined, segment.Validity);
        // The segment from (0,0) to (1,1) has length √2, compared to 24 decimal places.
        Assert.Equal(1.4142135623730950488016887242m, segment.Figure!.Direction.Length, 24);

        scene.Drag(b.Id, new GeoVec2(3m, 4m));
        // Dragging b to (3,4) recomputes the length as 5, a 3-4-5 triangle.
        Assert.Equal(5m, segment.Figure!.Direction.Length);
    }

    [Fact]
    public void LocusAndLoadFollowARedefinitionOntoALaterPoint()
    {
        var scene = new GeoScene();
        var o = scene.AddFreePoint(new GeoVec2(0m, 0m)).Value;
        var e = scene.AddFreePoint(new GeoVec2(2m, 0m)).Value;
        var path = scene.AddSegment(o.Id, e.Id).Value;
        var driver = scene.AddPointOnObject(path.Id, 0.5m).Value;
        var mid = scene.AddMidpoint(driver.Id, o.Id).Value;
        var lifted = scene.AddTranslateByDelta(driver.Id, new GeoVec2(0m, 2m)).Value;
        // mid now depends on lifted, which was added after it, so mid must be evaluated after
        // lifted from here on.
        Assert.True(scene.Redefine(mid.Id, GeoGenerator.Midpoint, [lifted.Id, o.Id]).IsSuccess);

        var locus = scene.AddLocus(driver.Id, mid.Id, 2).Value;

        // The driver runs along the path: at (0,0), lifted is (0,2) and mid is (0,1); at (2,0),
        // lifted is (2,2) and mid is (1,1).
        Assert.Equal([new GeoVec2(0m, 1m), new GeoVec2(1m, 1m)], locus.Figure!.Vertices);
        var loaded = GeoSerialization.Deserialize(GeoSerialization.Serialize(scene)).Value;
        // After reload, the driver is back at parameter 0.5, which is (1,0); lifted is (1,2), so
        // mid is (0.5,1).
        Assert.Equal(new GeoVec2(0.5m, 1m), loaded.Find(mid.Id)!.Figure!.Anchor);
    }
}
