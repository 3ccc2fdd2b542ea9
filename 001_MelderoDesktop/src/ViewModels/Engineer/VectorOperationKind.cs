namespace Meldero.Desktop.ViewModels.Engineer;

/// <summary>
/// How each slot's operand enters the marshalled call:
/// A alone, A and B, the store's
/// three banks in fixed A,B,C order, or A alone with one scalar (proj t /
/// scale k).
/// </summary>
public enum VectorOperandKind { Single, Pair, Triple, AWithScalar }

/// <summary>
/// What a successful evaluation shows: a
/// scalar's formatted value inside a progressive region the matrix card's
/// own token family draws, or the common successor by default. Spectrum
/// kinds hold nine palette entries indexed by the bilinear trace's i*3+j
/// order; angle and metric bases carry their own SPLAIN.
/// </summary>
public enum VectorOpKind { Scalar, Vector, Spectrum }

/// <summary>
/// The per-bank dimension an op expects: Any is the
/// engine form's native dimensionality, Only3/Only2 meta-ops throw
/// synchronously off their dimension.
/// </summary>
public enum VectorShapeRule { Any, Only3, Only2 }

/// <summary>
/// How the sheet reads a written vector's operands: &lt;b&nbsp;1, 2&nbsp;&gt;
/// bank statements, or the same row-form text with the brackets elided and
/// rows separated by bare spaces (Meldero's default reading for a
/// bracketless &lt;1 2 3&gt; even at matrix calculus priority 0).
/// </summary>
public enum VectorMarshal { Bags, ColumnMatrices }
