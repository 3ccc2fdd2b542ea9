/*
 * Computes the limit of an expression as one variable tends to a finite point, to +infinity or to
 * -infinity. It returns a value, returns CasUndefined when it cannot decide, and throws
 * DoesNotExistException when the limit is infinite or the one-sided limits disagree. For finite
 * points it splits the expression into numerator and denominator and substitutes the point. When
 * the numerator becomes a literal zero it applies L'Hôpital's rule repeatedly, up to a fixed
 * budget, and other unresolved cases fall through to a sign test just beside the point. Limits at
 * infinity are decided only for ratios of polynomials in the variable, by comparing degrees and
 * leading coefficients. Substitution comes from CasSeries, so a SingularityException raised there,
 * such as for log at 0, propagates out of Limit.
 */
using Meldero.Engine.Leibniz.Cas.Ir;
using Meldero.Engine.Leibniz.Numeric;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace Meldero.Engine.Leibniz.Cas.Operations;

/// <summary>Evaluates limits of CAS expressions at finite points and at infinity.</summary>
public static class CasLimit
{
    /// <summary>
    /// Maximum number of L'Hôpital differentiations for one finite limit; each step lowers the
    /// budget by one, and running out yields CasUndefined instead of recursing forever.
    /// </summary>
    private const int MaxLHopital = 12;

    /// <summary>
    /// Checks the arguments and cancellation, then dispatches on the runtime type of the target.
    /// </summary>
    public static CasExpression Limit(
        CasExpression expr,
        string variable,
        Target target,
        Direction direction = Direction.Both,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(expr);
        ArgumentException.ThrowIfNullOrEmpty(variable);
        ArgumentNullException.ThrowIfNull(target);
        ct.ThrowIfCancellationRequested();

        // An expression free of the variable is its own limit and is returned unchanged, before
        // any target-specific work.
        if (!CasSeries.ContainsVariable(expr, variable))
        {
            return expr;
        }

        // Any Target subclass other than the three handled here falls to CasUndefined.
        return target switch
        {
            Target.Finite finite => LimitAtFinite(expr, variable, finite.Point, direction, MaxLHopital, ct),
            Target.PositiveInfinity => LimitAtInfinity(expr, variable, positive: true, ct),
            Target.NegativeInfinity => LimitAtInfinity(expr, variable, positive: false, ct),
            _ => CasUndefined.Instance,
        };
    }

    /// <summary>
    /// Decides the finite case in this order: a nonzero constant denominator (direct evaluation), a
    /// zero numerator over a variable-free symbolic denominator (zero), any other zero numerator
    /// (L'Hôpital), and everything else as a pole. The direction matters only in the pole case.
    /// </summary>
    private static CasExpression LimitAtFinite(
        CasExpression expr,
        string variable,
        CasExpression point,
        Direction direction,
        int budget,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // Both parts are evaluated at the point, and only literal CasRational results count as
        // numbers in the checks below.
        var (numer, denom) = AsQuotient(expr);
        var denomAtPoint = CasSeries.Substitute(denom, variable, point);
        var numerAtPoint = CasSeries.Substitute(numer, variable, point);

        // Example: (x^2+1)/(x+2) at 1 gives 2 and 3, so the result is the rational 2/3 with no
        // further work.
        if (denomAtPoint is CasRational { IsZero: false } nonzeroDenom)
        {
            if (numerAtPoint is CasRational numerConstant)
            {
                return new CasRational(numerConstant.Value / nonzeroDenom.Value);
            }

            // A non-rational numerator, such as sin(2), is handled by substituting into the whole
            // expression; if the variable survives, the value cannot be read off and the result is
            // undefined.
            var substituted = CasSeries.Substitute(expr, variable, point);
            return !CasSeries.ContainsVariable(substituted, variable)
                ? substituted
                : CasUndefined.Instance;
        }

        // A zero numerator over a nonzero symbolic constant denominator is simply zero.
        if (numerAtPoint is CasRational { IsZero: true } &&
            denomAtPoint is not (CasRational or CasUndefined) &&
            !CasSeries.ContainsVariable(denomAtPoint, variable))
        {
            return CasRational.Zero;
        }

        // Reached when the numerator vanishes and the denominator is a rational zero, still
        // contains the variable, or is undefined.
        if (numerAtPoint is CasRational { IsZero: true })
        {
            if (budget <= 0)
            {
                return CasUndefined.Instance;
            }

            // The numerator and denominator are differentiated separately, as L'Hôpital's rule
            // requires, rather than differentiating the quotient.
            var (lh, ld) = (CasDifferentiation.Differentiate(numer, variable, ct), CasDifferentiation.Differentiate(denom, variable, ct));
            // Only a literal zero derivative is caught here; a derivative that merely vanishes at
            // the point goes on into the recursion.
            if (IsZero(ld))
            {
                return CasUndefined.Instance;
            }

            // The new quotient lh·ld^-1 is built as a product so that AsQuotient can split it
            // again, and the recursive call reruns every check with one step less of budget.
            return LimitAtFinite(CasBuilder.Product([lh, CasBuilder.Power(ld, CasRational.MinusOne)]),
                variable, point, direction, budget - 1, ct);
        }

        // Left here are numerators that are not a literal zero over denominators that are zero,
        // still depend on the variable, or are undefined.
        return PoleLimit(numer, denom, variable, point, direction, ct);
    }

    /// <summary>
    /// Never returns a finite value: it either throws DoesNotExistException naming the sign of the
    /// infinity, or returns CasUndefined when a sign cannot be found.
    /// </summary>
    private static CasExpression PoleLimit(
        CasExpression numer,
        CasExpression denom,
        string variable,
        CasExpression point,
        Direction direction,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // Direction.Both matches no case and falls through to the two-sided check below.
        switch (direction)
        {
            case Direction.FromRight:
            {
                var righthand = SignedInfinity(numer, denom, variable, point, true, ct);
                if (righthand is { } rightSign)
                {
                    throw InfiniteAtPole(rightSign);
                }

                return CasUndefined.Instance;
            }
            case Direction.FromLeft:
            {
                var lefthand = SignedInfinity(numer, denom, variable, point, false, ct);
                if (lefthand is { } leftSign)
                {
                    throw InfiniteAtPole(leftSign);
                }

                return CasUndefined.Instance;
            }
        }

        var  right = SignedInfinity(numer, denom, variable, point, true, ct);
        var left = SignedInfinity(numer, denom, variable, point, false, ct);
        if (right is null || left is null)
        {
            return CasUndefined.Instance;
        }

        // Example: 1/x at 0 gives +1 from the right and -1 from the left, so the disagreement
        // message is thrown.
        if (right.Value != left.Value)
        {
            throw new DoesNotExistException(
                "Limit does not exist: one-sided limits disagree.");
        }

        // Both sides agree here; for example, 1/x^2 at 0 gives +1 on each side, so the limit is
        // reported as +infinity.
        throw InfiniteAtPole(right.Value);
    }

    /// <summary>
    /// A zero sign is reported as "+" infinity, the same as a positive sign.
    /// </summary>
    private static DoesNotExistException InfiniteAtPole(int sign)
    {
        return new DoesNotExistException(
            "Limit does not exist: the value is " + (sign >= 0 ? "+" : "-") + "infinity at the point.");
    }

    /// <summary>
    /// Estimates the sign of numer/denom just beside the point by sampling. It returns null when
    /// the numerator gives no rational value either at the point or at the sample.
    /// </summary>
    private static int? SignedInfinity(
        CasExpression numer,
        CasExpression denom,
        string variable,
        CasExpression point,
        bool fromRight,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // The sample lies 1/1000000 from the point, above it for fromRight and below it otherwise;
        // the sign read there stands for the whole one-sided neighbourhood.
        var delta = new CasRational(new BigRational(BigInteger.One, new BigInteger(1_000_000)));
        var offset = fromRight ? CasBuilder.Sum([point, delta]) : CasBuilder.Subtract(point, delta);

        int numerSign;
        // The numerator's value at the point itself is used first, and the sample only when that
        // value is not rational.
        if (CasSeries.Substitute(numer, variable, point) is CasRational numerAtPoint)
        {
            numerSign = numerAtPoint.Value.Sign;
        }
        else if (CasSeries.Substitute(numer, variable, offset) is CasRational numerNear)
        {
            numerSign = numerNear.Value.Sign;
        }
        else
        {
            return null;
        }

        // A denominator that gives no rational at the sample, or gives exactly zero, is taken as
        // positive.
        var denomSign = CasSeries.Substitute(denom, variable, offset) is CasRational denomNear
            ? denomNear.Value.Sign
            : 1;
        if (denomSign == 0)
        {
            denomSign = 1;
        }

        return numerSign * denomSign;
    }

    /// <summary>
    /// Handles only ratios whose expanded parts are polynomials in the variable, or constants;
    /// anything else, such as exp(x), yields CasUndefined.
    /// </summary>
    private static CasExpression LimitAtInfinity(
        CasExpression expr,
        string variable,
        bool positive,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var (numerExpression, denomExpression) = AsQuotient(expr);
        var expandedNumer = CasExpansion.Expand(numerExpression, ct);
        var expandedDenom = CasExpansion.Expand(denomExpression, ct);
        if (!UnivariatePolynomialOrConstant(expandedNumer, variable, out var numer) ||
            !UnivariatePolynomialOrConstant(expandedDenom, variable, out var denom))
        {
            return CasUndefined.Instance;
        }

        // Example: (3x^2+1)/(6x^2) has difference 0 and ratio 1/2, which is returned; (x+1)/x^2
        // has difference -1 and tends to 0.
        var degreeDifference = numer.Degree - denom.Degree;
        var ratio = numer.Leading / denom.Leading;
        if (degreeDifference < 0)
        {
            return CasRational.Zero;
        }

        if (degreeDifference == 0)
        {
            return new CasRational(ratio);
        }

        // A positive difference means an infinite result, and at -infinity an odd difference flips
        // the sign: x^3 gives -infinity there, while 2x^2 gives +infinity.
        var signAtEnd = positive || degreeDifference % 2 == 0 ? 1 : -1;
        var sign = ratio.Sign * signAtEnd;
        throw new DoesNotExistException(
            "Limit does not exist: the value is " + (sign >= 0 ? "+" : "-") + "infinity at infinity.");
    }

    /// <summary>
    /// Splits a product by the sign of each exponent. Factors with a negative rational exponent
    /// move to the denominator with the exponent negated, and all other factors, including the
    /// numeric coefficient, stay in the numerator. Example: 3·x^2·(x-1)^-1 gives numerator 3·x^2
    /// and a denominator built from (x-1)^1. An expression that is not a product is returned over
    /// one.
    /// </summary>
    private static (CasExpression numer, CasExpression denom) AsQuotient(CasExpression expr)
    {
        if (expr is not CasProduct product)
        {
            return (expr, CasRational.One);
        }

        var numerFactors = new List<CasExpression> { new CasRational(product.Coefficient) };
        var denomFactors = new List<CasExpression>();
        foreach (var (b, e) in product.Factors)
        {
            // A negative exponent that is symbolic rather than rational is not recognised and
            // stays in the numerator.
            if (e is CasRational { Value.Sign: < 0 } negative)
            {
                denomFactors.Add(CasBuilder.Power(b, new CasRational(BigRational.Negate(negative.Value))));
            }
            else
            {
                numerFactors.Add(CasBuilder.Power(b, e));
            }
        }

        var numer = CasBuilder.Product(numerFactors);
        // When no factor moved down, the denominator is the constant one.
        var denom = denomFactors.Count == 0 ? CasRational.One : CasBuilder.Product(denomFactors);
        return (numer, denom);
    }

    /// <summary>
    /// Succeeds only for a polynomial in exactly the given variable. A rational constant is wrapped
    /// as a one-coefficient polynomial, and a polynomial that TryFromCas finds in another variable
    /// is rejected by the ordinal name check.
    /// </summary>
    private static bool UnivariatePolynomialOrConstant(
        CasExpression expr,
        string x,
        out UnivariatePolynomial poly)
    {
        // Satisfies the out parameter; the caller reads poly only after a true result.
        poly = null!;
        if (expr is CasRational constant)
        {
            poly = UnivariatePolynomial.Create(x, [constant.Value]);
            return true;
        }

        return UnivariatePolynomial.TryFromCas(expr, out poly) &&
               string.Equals(poly.Variable, x, StringComparison.Ordinal);
    }

    /// <summary>
    /// A purely structural test: only a literal rational zero counts, so an unsimplified expression
    /// that equals zero is not detected.
    /// </summary>
    private static bool IsZero(CasExpression expr)
    {
        return expr is CasRational { IsZero: true };
    }

    /// <summary>
    /// The target of a limit: a finite point carrying the expression to approach, or one of the two
    /// infinities, chosen by runtime type in Limit.
    /// </summary>
    public abstract class Target
    {
        protected Target()
        {
        }

        public sealed class Finite : Target
        {
            public CasExpression Point { get; }

            public Finite(CasExpression point)
            {
                Point = point;
            }
        }

        public sealed class PositiveInfinity : Target
        {
        }

        public sealed class NegativeInfinity : Target
        {
        }
    }

    /// <summary>
    /// The side of approach; it is consulted only when a finite limit reaches the pole analysis.
    /// </summary>
    public enum Direction
    {
        Both,
        FromRight,
        FromLeft,
    }

    /// <summary>
    /// Thrown when the limit is known not to be finite, either an infinite value or one-sided
    /// limits that disagree; undecided cases return CasUndefined instead.
    /// </summary>
    public sealed class DoesNotExistException : Exception
    {
        public DoesNotExistException(string message)
            : base(message)
        {
        }
    }
}
