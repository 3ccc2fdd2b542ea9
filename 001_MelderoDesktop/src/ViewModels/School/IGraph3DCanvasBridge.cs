using Meldero.Desktop.Controls.Plot3D;

namespace Meldero.Desktop.ViewModels.School;

/// <summary>The 3D graph canvas as the view model sees it — its camera and the trace point.</summary>
public interface IGraph3DCanvasBridge
{
    Camera3D Camera { get; }
    /// <summary>
    /// Camera is get-only, so a new view goes through SetCamera.
    /// </summary>
    void SetCamera(Camera3D camera);
    void SetTrace(int sourceIndex, double x, double y, double z);
}
