namespace Meldero.Engine.Spreadsheet.Conditional;

/// <summary>
/// Either a numeric literal or a cell reference, used as the reference operand
/// of a cell-value comparison. Lets one rule express
/// both "value greater than 100" and "value greater than B2".
/// </summary>
public readonly struct RuleValue : IEquatable<RuleValue>
{
    /// <summary>
    /// Both fields are always stored, but only the one picked by IsCellReference counts. The other
    /// holds decimal.Zero or a default CellAddress, and Equals and GetHashCode never read it.
    /// </summary>
    private readonly decimal _literal;
    private readonly Model.CellAddress _cell;

    /// <summary><see langword="true"/> when this operand is a same-sheet cell reference; otherwise it is a numeric literal.</summary>
    public bool IsCellReference { get; }
    /// <summary>The numeric literal carried by this operand. Throws when <see cref="IsCellReference"/> is <see langword="true"/>.</summary>
    public decimal Literal
        => IsCellReference ? throw new InvalidOperationException("This RuleValue is a cell reference; read Cell instead.") : _literal;
    /// <summary>The same-sheet cell reference. Throws when <see cref="IsCellReference"/> is <see langword="false"/>.</summary>
    public Model.CellAddress Cell
        => IsCellReference ? _cell : throw new InvalidOperationException("This RuleValue is a literal; read Literal instead.");

    /// <summary>
    /// Private, so only Number and Reference can build a value, and they keep the flag in step with
    /// the field that is set.
    /// </summary>
    private RuleValue(bool isCell, decimal literal, Model.CellAddress cell)
    {
        IsCellReference = isCell;
        // Literals compare with decimal ==, so 1.0 and 1.00 are equal even though ToString prints
        // them differently.
        _literal = literal;
        _cell = cell;
    }

    /// <summary>Create a numeric-literal operand.</summary>
    public static RuleValue Number(decimal value) => new(false, value, default);
    /// <summary>Create a same-sheet cell-reference operand.</summary>
    public static RuleValue Reference(Model.CellAddress cell) => new(true, decimal.Zero, cell);
    /// <summary>Create a same-sheet cell-reference operand from A1 source (sheet name omitted).</summary>
    public static RuleValue Reference(string a1) => Reference(Model.CellAddress.Parse(a1));

    /// <inheritdoc/>
    public bool Equals(RuleValue other) => IsCellReference == other.IsCellReference
        && (IsCellReference ? _cell.Equals(other._cell) : _literal == other._literal);

    /// <inheritdoc/>
    public override bool Equals(object? obj) => obj is RuleValue v && Equals(v);

    /// <inheritdoc/>
    public override int GetHashCode() => IsCellReference ? HashCode.Combine(true, _cell) : HashCode.Combine(false, _literal);

    /// <inheritdoc/>
    public override string ToString() => IsCellReference ? _cell.ToA1() : _literal.ToString();
}
