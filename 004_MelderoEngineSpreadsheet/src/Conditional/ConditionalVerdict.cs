using Meldero.Engine.Spreadsheet.Model;

namespace Meldero.Engine.Spreadsheet.Conditional;

/// <summary>
/// The advisory outcome of evaluating one cell against one rule. Produced by the evaluator and
/// store; never written back into any cell's computed value or style.
/// </summary>
public readonly struct ConditionalVerdict
{
    private readonly CellFormat? _format;
    /// <summary>
    /// One field holds both the scale position and the bar fraction. Kind decides which accessor
    /// may read it.
    /// </summary>
    private readonly decimal _position;

    private ConditionalVerdict(
        ConditionalRule rule,
        CellAddress cell,
        ConditionalVerdictKind kind,
        CellFormat? format,
        decimal position)
    {
        Rule = rule;
        Cell = cell;
        Kind = kind;
        _format = format;
        _position = position;
    }

    /// <summary>The rule whose evaluation produced this verdict.</summary>
    public ConditionalRule Rule { get; }

    /// <summary>The cell this verdict applies to.</summary>
    public CellAddress Cell { get; }

    /// <summary>Which of the three verdict shapes this is.</summary>
    public ConditionalVerdictKind Kind { get; }

    /// <summary>
    /// The advisory format to present when matched — only meaningful when
    /// <see cref="Kind"/> is <see cref="ConditionalVerdictKind.ThresholdMatch"/>; accessing it
    /// otherwise throws.
    /// </summary>
    public CellFormat Format
    {
        get
        {
            // Reading a field that does not belong to the verdict's kind throws rather than
            // returning a default. This exposes code that forgets to check Kind.
            if (Kind != ConditionalVerdictKind.ThresholdMatch)
            {
                throw new InvalidOperationException(
                    "Format is only present on a ThresholdMatch verdict.");
            }

            // Only the ThresholdMatch factory sets _format, and it always passes a value, so this
            // read cannot hit null once Kind has been checked.
            return _format.Value;
        }
    }

    /// <summary>
    /// The colour-scale interpolation position in <c>[0,1]</c> — only meaningful when
    /// <see cref="Kind"/> is <see cref="ConditionalVerdictKind.ScalePosition"/>; accessing it
    /// otherwise throws. For a 3-point scale <c>[0,0.5]</c> spans low→mid and <c>[0.5,1]</c>
    /// spans mid→high.
    /// </summary>
    public decimal Position
    {
        get
        {
            if (Kind != ConditionalVerdictKind.ScalePosition)
            {
                throw new InvalidOperationException(
                    "Position is only present on a ScalePosition verdict.");
            }

            return _position;
        }
    }

    /// <summary>
    /// The data-bar fill fraction in <c>[0,1]</c> — only meaningful when
    /// <see cref="Kind"/> is <see cref="ConditionalVerdictKind.BarFraction"/>; accessing it
    /// otherwise throws.
    /// </summary>
    public decimal Fraction
    {
        get
        {
            if (Kind != ConditionalVerdictKind.BarFraction)
            {
                throw new InvalidOperationException(
                    "Fraction is only present on a BarFraction verdict.");
            }

            // This reads the same field as Position. The BarFraction factory stores the fraction
            // there.
            return _position;
        }
    }

    /// <summary>
    /// The factories are the only constructors, so Kind always matches the populated field. Unused
    /// slots are set to null and 0.
    /// </summary>
    internal static ConditionalVerdict ThresholdMatch(
        ConditionalRule rule, CellAddress cell, CellFormat format)
        => new(rule, cell, ConditionalVerdictKind.ThresholdMatch, format, 0m);

    internal static ConditionalVerdict ScalePosition(
        ConditionalRule rule, CellAddress cell, decimal position)
        => new(rule, cell, ConditionalVerdictKind.ScalePosition, null, position);

    internal static ConditionalVerdict BarFraction(
        ConditionalRule rule, CellAddress cell, decimal fraction)
        => new(rule, cell, ConditionalVerdictKind.BarFraction, null, fraction);
}
