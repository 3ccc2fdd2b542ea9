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
        Assert.Equal(1.4142135623730950488016887242m, segment.Figure!.Direction.Length, 24);

        scene.Drag(b.Id, new GeoVec2(3m, 4m));
        Assert.Equal(5m, segment.Figure!.Direction.Length);
    }
}
