/*
 * Builds truncated Taylor expansions and provides the substitution and variable-search helpers
 * that CasLimit also uses. Series differentiates step by step, evaluates each derivative at the
 * centre through Substitute, and appends an order term. Substitute rebuilds an expression tree
 * with the variable replaced and folds a few elementary functions at argument zero.
 * ContainsVariable is the test both classes use to decide whether a substitution produced a plain
 * value.
 */
using Meldero.Engine.Leibniz.Cas.Ir;
using Meldero.Engine.Leibniz.Numeric;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace Meldero.Engine.Leibniz.Cas.Operations;

/// <summary>Small Taylor-series helper.</summary>
public static class CasSeries
{
    /// <summary>
    /// Raised by Series when a coefficient still depends on the variable, and by Substitute when
    /// log receives a literal zero.
    /// </summary>
    public sealed class SingularityException : Exception
    {
        public SingularityException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Returns the sum of f^(i)(c)/i!·(x-c)^i for i from 0 to order, plus a CasOrder term of
    /// order+1. Each derivative is taken from the previous one, and the factorial is kept as a
    /// running product.
    /// </summary>
    public static CasExpression Series(
        CasExpression expr,
        string variable,
        CasExpression center,
        int order,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(expr);
        ArgumentException.ThrowIfNullOrEmpty(variable);
        ArgumentNullException.ThrowIfNull(center);
        if (order < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(order), "Series order must be >= 0.");
        }

        var delta = CasBuilder.Subtract(CasBuilder.Symbol(variable), center);
        // Room for at most order+1 Taylor terms plus the order term.
        var terms = new List<CasExpression>(order + 2);
        var derivative = expr;
        BigInteger factorial = BigInteger.One;

        for (var i = 0; i <= order; i++)
        {
            ct.ThrowIfCancellationRequested();
            // After step i the running product equals i!; for example it is 6 at i=3, so that
            // coefficient is f'''(c)/6.
            if (i > 0)
            {
                derivative = CasDifferentiation.Differentiate(derivative, variable, ct);
                factorial *= i;
            }

            var value = Substitute(derivative, variable, center);
            // A value that still contains the variable means the derivative could not be evaluated
            // at the centre, and this is reported as needing a Laurent expansion.
            if (ContainsVariable(value, variable))
            {
                throw new SingularityException(
                    "Series expansion of the expression at the given point requires a Laurent expansion.");
            }

            var coefficient = CasBuilder.Scale(new BigRational(BigInteger.One, factorial), value);
            // Only literal zero coefficients are dropped; for example, sin(0) folds to zero, so
            // sin at 0 has no constant term.
            if (coefficient is CasRational { IsZero: true })
            {
                continue;
            }

            var term = i == 0
                ? coefficient
                : CasBuilder.Product([coefficient, CasBuilder.Power(delta, CasBuilder.Integer(i))]);
            terms.Add(term);
        }

        // The order term is appended even when order is 0 or every coefficient was zero.
        terms.Add(new CasOrder(variable, center, order + 1));
        return CasBuilder.Sum(terms);
    }

    /// <summary>
    /// Replaces each occurrence of the variable by rebuilding the tree through CasBuilder,
    /// recursing into bases, exponents and function arguments.
    /// </summary>
    internal static CasExpression Substitute(
        CasExpression expr,
        string variable,
        CasExpression value)
    {
        switch (expr)
        {
        case CasRational:
            return expr;
        case CasSymbol symbol:
            return symbol.Name == variable ? value : expr;
        case CasSum sum:
            // The sum's numeric constant becomes the first term, and each substituted term is
            // scaled by its rational coefficient.
            var terms = new List<CasExpression>(sum.Terms.Count + 1) { new CasRational(sum.Constant) };
            foreach (var (term, coefficient) in sum.Terms)
            {
                terms.Add(CasBuilder.Scale(coefficient, Substitute(term, variable, value)));
            }

            return CasBuilder.Sum(terms);
        case CasProduct product:
            // The coefficient becomes the first factor, and exponents are substituted as well as
            // bases, so x^x is handled.
            var factors = new List<CasExpression>(product.Factors.Count + 1) { new CasRational(product.Coefficient) };
            foreach (var (b, e) in product.Factors)
            {
                var substitutedBase = Substitute(b, variable, value);
                var substitutedExponent = Substitute(e, variable, value);
                factors.Add(CasBuilder.Power(substitutedBase, substitutedExponent));
            }

            return CasBuilder.Product(factors);
        case CasPower power:
            return CasBuilder.Power(
                Substitute(power.Base, variable, value),
                Substitute(power.Exponent, variable, value));
        // Arguments are substituted first; a function that is not folded stays unevaluated, and
        // ContainsVariable treats it as variable-free once its arguments are.
        case CasFunction function:
            var args = function.Args.Select(a => Substitute(a, variable, value)).ToArray();
            return EvaluateFunctionIfConstant(function.Name, args);
        // An order term in the variable gets value as its new centre instead of having value
        // substituted into it.
        case CasOrder order:
            return order.Variable == variable
                ? new CasOrder(order.Variable, value, order.Order)
                : expr;
        default:
            return expr;
        }
    }

    /// <summary>
    /// Folds only a single literal-zero argument for the listed names; any other name, argument
    /// count or argument returns the call unevaluated, so sin(1) stays sin(1).
    /// </summary>
    private static CasExpression EvaluateFunctionIfConstant(string name, CasExpression[] args)
    {
        if (args.Length == 1 && args[0] is CasRational { IsZero: true })
        {
            switch (name)
            {
            case "sin":
            case "tan":
            case "sinh":
            case "tanh":
                return CasRational.Zero;
            case "cos":
            case "exp":
            case "cosh":
                return CasRational.One;
            // This exception propagates through Substitute to Series and to callers of CasLimit.
            case "log":
                throw new SingularityException("log is singular at 0.");
            }
        }

        return new CasFunction(name, args);
    }

    /// <summary>
    /// A structural search for a symbol with the variable's name; rationals and any other node
    /// types report false.
    /// </summary>
    internal static bool ContainsVariable(CasExpression expr, string variable)
    {
        switch (expr)
        {
        case CasSymbol symbol:
            return symbol.Name == variable;
        case CasSum sum:
            // Only the term expressions are searched, since the sum's constant and its
            // coefficients are rationals.
            return sum.Terms.Keys.Any(t => ContainsVariable(t, variable));
        case CasProduct product:
            return product.Factors.Any(kv => ContainsVariable(kv.Key, variable) ||
                                             ContainsVariable(kv.Value, variable));
        case CasPower power:
            return ContainsVariable(power.Base, variable) || ContainsVariable(power.Exponent, variable);
        case CasFunction function:
            return function.Args.Any(a => ContainsVariable(a, variable));
        // An order term written in the variable counts as containing it even when its centre is
        // constant, so a Series result never passes as variable-free.
        case CasOrder order:
            return order.Variable == variable || ContainsVariable(order.Center, variable);
        default:
            return false;
        }
    }
}
