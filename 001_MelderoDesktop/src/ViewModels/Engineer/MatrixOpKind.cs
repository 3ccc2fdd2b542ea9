namespace Meldero.Desktop.ViewModels.Engineer;

/// <summary>
/// Encapsulated matrix ops - each is an
/// Engine.Matrix surface full stop (transpose/inverse/det/trace/rref/rank/nullity/
/// conjugate transpose/rcond/rectangular pseudoinverse, A*B/A^n, the 2x2 EVD and
/// eigenvalues), never a matrix language. The Advanced Options here are the
/// four power-surface grids: Decompositions
/// (QR/SVD/Cholesky/Hessenberg/Schur - protected-field, Cholesky alone complex),
/// Spectral (2x2 EVD + generic eigenvalues - the charpoly.ts fixed-order Furstenberg
/// eigenvalue path raises past n=4, so the grid keeps eig 2x2/1-4x4/5-6x6 fenced),
/// Norms/conditioning (norms, rcond, the rectangular pseudoinverse - none reorders),
/// Sums/combinations (A+sB, A-sB, the shift with its optional scalar field),
/// Ranks & nullities (range/kernel basis, rank, left rank, nullity) and Polynomials
/// (char poly). The persistent Space/Det/Shift/Op chips the combination grid
/// surfaces stay the home of those chips' Op inheritance.
/// </summary>
public enum MatrixOpKind
{
    Scalar,
    Matrix,
    /// <summary>
    /// Covers the 2x2 EVD and eigenvalues; the grid fences sizes because the fixed-order path
    /// raises past n=4.
    /// </summary>
    Spectrum,
    Decomposition,
    Norms,
    /// <summary>
    /// The one op of the Polynomials grid.
    /// </summary>
    CharPoly,
    Kernel,
}
