namespace Meldero.Desktop.ViewModels.Engineer;

/// <summary>
/// A surface of the Phase 4g Engineers card (EngineerSurfaceCard.cs,
/// ARCH_SURFACE.md §1.1, CALC_MATRIX_CONSTANTS_DECISION §Q6): the already-live
/// Calculate surface first, then the content-free tour shell for Computer
/// Algebra (DECISION §Q7) and the five named engine surfaces (DECISION §Q8)
/// whose real content is 4i-1/4i-2/4i-3, plus the plot/numeric/settings tool
/// surfaces of DECISION §Q9 and PRECISE §F.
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
