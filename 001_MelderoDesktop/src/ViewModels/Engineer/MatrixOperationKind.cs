namespace Meldero.Desktop.ViewModels.Engineer;

/// <summary>A scalar result (determinant, trace, norms, conditioning, ranks, nullities).</summary>
public enum MatrixResultKind { Scalar, Matrix }

/// <summary>
/// One of the four power-surface (Advanced) grids: whether the operation takes
/// the store's single
/// matrix alone, the store's and the right operand's, or adds a scalar, an
/// integer exponent or a reshape on top (A+sB/A-sB, shift, rcond, regularize).
/// </summary>
public enum MatrixOperandKind { Unary, Binary, UnaryWithScalar, UnaryWithIntExponent, UnaryWithReshape }
