namespace Meldero.Desktop.ViewModels.Engineer;

/// <summary>
/// A surface of the Engineers card (EngineerSurfaceCard.cs): the already-live
/// Calculate surface first, then the content-free tour shell for Computer
/// Algebra and the five named engine surfaces, plus the plot/numeric/settings
/// tool surfaces.
/// </summary>
public enum EngineerSurfaceKind
{
    /// <summary>
    /// Member order follows the card: Calculate first, then CAS and the engine surfaces, then the
    /// tool surfaces.
    /// </summary>
    Calculate,
    Cas,
    Matrix,
    Vector,
    Units,
    Const,
    Plot,
    Numeric,
    Settings,
}
