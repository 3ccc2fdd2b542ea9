namespace Meldero.Desktop.Controls.Plot3D;

/// <summary>
/// A shape of the 3D scene: its vertices and its faces (three or four vertex indices each, in
/// order round the face), stamped with the index of the row it came from.
/// </summary>
public sealed class Mesh3D
{
    public Mesh3D(IReadOnlyList<Vec3> vertices, IReadOnlyList<int[]> faces, int sourceIndex)
    {
        Vertices = vertices;
        Faces = faces;
        SourceIndex = sourceIndex;
    }

    public IReadOnlyList<Vec3> Vertices { get; }
    public IReadOnlyList<int[]> Faces { get; }
    public int SourceIndex { get; }
}
