namespace Meldero.Desktop.Controls.Plot3D;

/// <summary>Meshes of the 3D graph's solids: a thick line, a square plane patch, a sphere and a cylinder.</summary>
public static class Primitives3D
{
    /// <summary>A square prism of the given thickness from <paramref name="a"/> to <paramref name="b"/>.</summary>
    public static Mesh3D Line(Vec3 a, Vec3 b, double thickness, int sourceIndex)
    {
        var (u, v) = Perpendiculars(b - a);
        var h = thickness / 2;
        var corners = new[] { u * h + v * h, u * -h + v * h, u * -h + v * -h, u * h + v * -h };
        var vertices = corners.Select(c => a + c).Concat(corners.Select(c => b + c)).ToList();
        var faces = Enumerable.Range(0, 4).Select(i => new[] { i, (i + 1) % 4, 4 + (i + 1) % 4, 4 + i }).ToList();
        faces.Add([0, 1, 2, 3]);
        faces.Add([4, 5, 6, 7]);
        return new Mesh3D(vertices, faces, sourceIndex);
    }

    /// <summary>A square of side <paramref name="size"/> through <paramref name="point"/>, normal to <paramref name="normal"/>, in 16 × 16 cells (small cells sort well against a surface).</summary>
    public static Mesh3D Plane(Vec3 point, Vec3 normal, double size, int sourceIndex)
    {
        const int n = 16;
        var (u, v) = Perpendiculars(normal);
        var vertices = new List<Vec3>();
        for (var i = 0; i <= n; i++)
            for (var j = 0; j <= n; j++)
                vertices.Add(point + u * (size * (i / (double)n - 0.5)) + v * (size * (j / (double)n - 0.5)));
        return new Mesh3D(vertices, Grid(n, n), sourceIndex);
    }

    /// <summary>A sphere in latitude and longitude bands.</summary>
    public static Mesh3D Sphere(Vec3 center, double radius, int latBands, int lonBands, int sourceIndex)
    {
        var vertices = new List<Vec3>();
        for (var i = 0; i <= latBands; i++)
        {
            var theta = Math.PI * i / latBands;
            for (var j = 0; j <= lonBands; j++)
            {
                var phi = 2 * Math.PI * j / lonBands;
                vertices.Add(center + new Vec3(Math.Sin(theta) * Math.Cos(phi), Math.Sin(theta) * Math.Sin(phi), Math.Cos(theta)) * radius);
            }
        }
        return new Mesh3D(vertices, Grid(latBands, lonBands), sourceIndex);
    }

    /// <summary>A closed cylinder standing on <paramref name="basePoint"/> along <paramref name="axis"/>.</summary>
    public static Mesh3D Cylinder(Vec3 basePoint, Vec3 axis, double radius, double height, int segments, int sourceIndex)
    {
        var (u, v) = Perpendiculars(axis);
        var top = axis.Normalized() * height;
        var vertices = new List<Vec3>();
        for (var j = 0; j < segments; j++)
        {
            var phi = 2 * Math.PI * j / segments;
            var rim = basePoint + (u * Math.Cos(phi) + v * Math.Sin(phi)) * radius;
            vertices.Add(rim);
            vertices.Add(rim + top);
        }
        var faces = new List<int[]>();
        for (var j = 0; j < segments; j++)
        {
            var k = (j + 1) % segments;
            faces.Add([2 * j, 2 * k, 2 * k + 1, 2 * j + 1]);
        }
        vertices.Add(basePoint);
        vertices.Add(basePoint + top);
        for (var j = 0; j < segments; j++)
        {
            var k = (j + 1) % segments;
            faces.Add([vertices.Count - 2, 2 * k, 2 * j]);
            faces.Add([vertices.Count - 1, 2 * j + 1, 2 * k + 1]);
        }
        return new Mesh3D(vertices, faces, sourceIndex);
    }

    /// <summary>The quads of a (rows + 1) × (columns + 1) vertex grid laid out row by row.</summary>
    internal static List<int[]> Grid(int rows, int columns)
    {
        var faces = new List<int[]>(rows * columns);
        for (var i = 0; i < rows; i++)
            for (var j = 0; j < columns; j++)
            {
                var a = i * (columns + 1) + j;
                faces.Add([a, a + 1, a + columns + 2, a + columns + 1]);
            }
        return faces;
    }

    /// <summary>Two unit vectors at right angles to a direction and to each other.</summary>
    private static (Vec3 U, Vec3 V) Perpendiculars(Vec3 direction)
    {
        var d = direction.Normalized();
        var helper = Math.Abs(d.Z) < 0.9 ? new Vec3(0, 0, 1) : new Vec3(1, 0, 0);
        var u = d.Cross(helper).Normalized();
        return (u, d.Cross(u).Normalized());
    }
}
