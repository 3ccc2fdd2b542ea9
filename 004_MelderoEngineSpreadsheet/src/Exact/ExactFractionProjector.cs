using System.Globalization;
using System.Numerics;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Cas;
using Meldero.Engine.Leibniz.Cas.Bridge;
using Meldero.Engine.Leibniz.Cas.Ir;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Spreadsheet.Exact;

/// <summary>Projects committed engine values into exact display text within the fraction digit budget.</summary>
public sealed class ExactFractionProjector
{
    /// <summary>The combined digit budget for unlabeled fraction display.</summary>
    public const int FractionDigitBudget = 10;

    /// <summary>
    /// Attempts to recover an exact fractional/integer display projection.
    /// </summary>
    public ExactProjection? TryProject(
        IrExpression? ir,
        Value committedValue,
        CancellationToken ct = default)
    {
        // Integer and Rational values project directly and ignore ir. Any other kind needs ir to
        // recover an exact value through the CAS, and without it the result is null.
        return committedValue.Kind switch
        {
            ValueKind.BigInteger => ExactProjection.Integer(committedValue.AsBigInteger),
            ValueKind.Rational => FromRational(committedValue.AsRational),
            _ => ir is null ? null : ProjectCas(TrySimplify(ir, ct)),
        };
    }

    private static CasExpression? TrySimplify(IrExpression ir, CancellationToken ct)
    {
        // Only a failed conversion or an unsupported node means there is no exact form. Exceptions
        // of other types propagate.
        try
        {
            return CasOperations.Simplify(CasBridge.ToCas(ir), ct);
        }
        catch (CasBridgeException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            // A symbolic node (for example sqrt(2)) may have no exact representation.
            // There is no exact reduction to try.
            return null;
        }
    }

    private static ExactProjection? ProjectCas(CasExpression? expr) =>
        expr is CasRational rational ? FromRational(rational.Value) : null;

    private static ExactProjection? FromRational(BigRational value)
    {
        if (value.Denominator.IsOne)
            return ExactProjection.Integer(value.Numerator);

        return IsReadableFraction(value.Numerator, value.Denominator)
            ? ExactProjection.Fraction(value.Numerator, value.Denominator)
            : null;
    }

    /// <summary>
    /// The sign is not counted. 1/3 uses 2 of the 10 digits, while 12345/678901 uses 11 and gets no
    /// fraction display.
    /// </summary>
    private static bool IsReadableFraction(BigInteger numerator, BigInteger denominator) =>
        DigitCount(numerator) + DigitCount(denominator) <= FractionDigitBudget;

    private static int DigitCount(BigInteger value) =>
        BigInteger.Abs(value).ToString(CultureInfo.InvariantCulture).Length;
}
