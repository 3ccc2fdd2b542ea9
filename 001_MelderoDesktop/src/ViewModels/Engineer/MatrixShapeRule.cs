namespace Meldero.Desktop.ViewModels.Engineer;

/// <summary>
/// The operand relations Engine.Matrix's own throws enumerate:
/// most ops need a square input; the combination grid's
/// A+sB/A-sB need the right operand the store's shape; A*B the left columns to
/// match the right rows; A*^T the two to share row count; a consistent-solve
/// needs both square and the right operand's rows to match.
/// </summary>
public enum MatrixShapeRule { None, TargetSquare, SameShape, Conformable, RowsMatch, SolveRule }
