using System;
using System.Collections.Generic;
using System.Numerics;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Leibniz.Equations;

/// <summary>Error constructors for the Equations compartment.</summary>
internal static class EquationErrors
{
    public const string Source = "leibniz.equations";
    public const string DomainError = "E3006-DOMAIN-ERROR";
    public const string ConvergenceFailure = "E3008-CONVERGENCE-FAILURE";

    public static EngineError Domain(string surface, string input) => new(
        DomainError,
        ErrorSeverity.Error,
        new Dictionary<string, object?> { ["function"] = surface, ["input"] = input },
        Source);

    public static EngineError Convergence(string surface, int iterations) => new(
        ConvergenceFailure,
        ErrorSeverity.Error,
        new Dictionary<string, object?> { ["method"] = surface, ["iterations"] = iterations },
        Source);
}

/// <summary>
/// A number produced by the equation solvers. Carries the arbitrary-precision value when
/// the result is rational, and always carries a decimal rendering.
/// </summary>
public sealed record SolvedNumber(bool HasExact, BigRational Exact, decimal Decimal, string ExactDisplay)
{
    public static SolvedNumber FromExact(BigRational value) =>
        new(true, value, ToDecimalSafe(value), RenderRational(value));

    /// <summary>
    /// Exact is zero and ExactDisplay is empty here, so callers must check HasExact before reading
    /// either one.
    /// </summary>
    public static SolvedNumber FromDecimal(decimal value) => new(false, BigRational.Zero, value, string.Empty);

    private static decimal ToDecimalSafe(BigRational value)
    {
        if (value.Sign == 0)
        {
            return 0m;
        }

        try
        {
            // Dividing as decimals keeps up to 28 or 29 significant digits, so 1/3 gives
            // 0.3333333333333333333333333333.
            return (decimal)value.Numerator / (decimal)value.Denominator;
        }
        catch (OverflowException)
        {
            // When the numerator or denominator is outside decimal's range, the value is converted
            // through double instead, which keeps only about 15 to 17 significant digits.
            return (decimal)(double)value;
        }
    }

    /// <summary>
    /// Whole numbers render without a denominator, so 6/1 becomes "6" while 3/4 stays "3/4".
    /// </summary>
    private static string RenderRational(BigRational value) =>
        value.Denominator.IsOne ? value.Numerator.ToString() : $"{value.Numerator}/{value.Denominator}";
}

/// <summary>
/// A root of a polynomial equation. Complex roots carry real and imaginary parts.
/// </summary>
public sealed record PolynomialRootEntry(
    bool IsReal,
    SolvedNumber? Real,
    decimal RealPart,
    decimal ImaginaryPart,
    int Multiplicity);

/// <summary>One component of a parametric solution.</summary>
public sealed record ParametricComponent(
    string Variable,
    SolvedNumber Constant,
    IReadOnlyList<SolvedNumber> FreeCoefficients);

/// <summary>One explicit row reduction step with the matrix state after the step.</summary>
public sealed record RowOperationStep(
    RowOperationKind Kind,
    string Detail,
    IReadOnlyList<IReadOnlyList<SolvedNumber>> MatrixAfter);

/// <summary>Back-substitution verification for one original equation.</summary>
public sealed record BackSubstitutionCheck(int EquationIndex, SolvedNumber Lhs, SolvedNumber Rhs, bool Satisfied);

/// <summary>One Newton iteration step.</summary>
public sealed record NewtonIterationStep(int Index, decimal X, decimal FX);
