namespace Meldero.Desktop.Controls.Plot3D;

/// <summary>Samples z = f(x, y) over a window into a surface mesh.</summary>
public static class SurfaceSampler
{
    /// <summary>
    /// A (grid + 1)² vertex grid over the window; a cell with a corner where f has no real value is
    /// left out, so the surface shows a hole there.
    /// </summary>
    public static Mesh3D Sample(Func<double, double, double> f, double xMin, double xMax, double yMin, double yMax, int grid, int sourceIndex)
    {
        var vertices = new List<Vec3>((grid + 1) * (grid + 1));
        for (var i = 0; i <= grid; i++)
        {
            var x = xMin + (xMax - xMin) * i / grid;
            for (var j = 0; j <= grid; j++)
            {
                var y = yMin + (yMax - yMin) * j / grid;
                vertices.Add(new Vec3(x, y, SafeEval(f, x, y)));
            }
        }
        var faces = Primitives3D.Grid(grid, grid).Where(face => face.All(k => vertices[k].IsFinite)).ToList();
        return new Mesh3D(vertices, faces, sourceIndex);
    }

    /// <summary>f(x, y), or NaN where it fails.</summary>
    public static double SafeEval(Func<double, double, double> f, double x, double y)
    {
        try
        {
            return f(x, y);
        }
        catch (Exception e) when (e is ArithmeticException or Meldero.Engine.Leibniz.EngineException)
        {
            return double.NaN;
        }
    }
}
