using Meldero.Desktop.Controls.Plot3D;

namespace Meldero.Desktop.ViewModels.School;

public enum Graph3DSceneItemKind { Surface, Primitive }

/// <summary>The 3D graph's pointer tools: drag to orbit the camera, or pick a point on a surface.</summary>
public enum Graph3DTool { Rotate, Trace }

/// <summary>
/// One mesh of the 3D scene with what the canvas needs to colour it: a surface's hue slot, or a
/// primitive's kind (its <paramref name="HueIndex"/> is then the primitive's number).
/// </summary>
public sealed record Graph3DSceneItem(Mesh3D Mesh, Graph3DSceneItemKind Kind, int HueIndex, Graph3DPrimitiveKind PrimitiveKind);
