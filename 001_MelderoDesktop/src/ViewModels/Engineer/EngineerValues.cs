using System.Globalization;
using MathNet.Numerics.LinearAlgebra;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Desktop.ViewModels.Engineer;

/// <summary>
/// What the Matrix, Vector and Numeric surfaces share: reading typed numbers, calling the engine's
/// function registries by name, and showing values and engine errors as text.
/// </summary>
internal static class EngineerValues
{
    private static readonly FunctionDispatcher Functions = new();

    /// <summary>A typed number: the invariant form, a comma as decimal mark, or a true minus sign.</summary>
    public static bool TryParse(string? text, out decimal value) =>
        decimal.TryParse((text ?? string.Empty).Trim().Replace('−', '-').Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>Calls one engine function (numeric, matrix or numerical-methods registry) by name.</summary>
    public static EngineResult<Value> Invoke(string name, params Value[] args)
    {
        if (Functions.TryInvoke(name, args, NumericEvalOptions.Default, CancellationToken.None, out var result))
            return result;
        return EngineResult<Value>.Fail(new EngineError("E7007-KEY-NOT-FOUND", ErrorSeverity.Error,
            new Dictionary<string, object> { ["function"] = name }, "desktop.engineer"));
    }

    /// <summary>A matrix as the engine takes it: a bag of numeric row bags.</summary>
    public static Value Rows(IReadOnlyList<IReadOnlyList<decimal>> rows) =>
        Value.Bag(rows.Select(r => Value.Bag(r.Select(v => Value.Decimal(v)).ToList())).ToList());

    public static string Number(double value) =>
        Math.Abs(value) < 1e-12 ? "0" : value.ToString("G10", CultureInfo.InvariantCulture).Replace('-', '−');

    public static string Number(decimal value) => Number((double)value);

    /// <summary>A value as one line of text: numbers, complex numbers, lists and matrices.</summary>
    public static string Text(Value value) => value.Kind switch
    {
        ValueKind.Decimal => Number(value.AsDecimal),
        ValueKind.BigInteger => value.AsBigInteger.ToString(CultureInfo.InvariantCulture),
        ValueKind.Rational => Number((double)value.AsRational),
        ValueKind.Complex => Number(value.AsComplex.Real) + (value.AsComplex.Imaginary < 0 ? " − " : " + ")
            + Number(Math.Abs(value.AsComplex.Imaginary)) + "i",
        ValueKind.Bag => string.Join(", ", value.AsBag.Select(Text)),
        ValueKind.Matrix => "[" + string.Join("; ", Cells(value.AsMatrix).Select(r => string.Join(", ", r))) + "]",
        ValueKind.Text => value.AsText,
        ValueKind.Bool => value.AsBool ? "true" : "false",
        _ => value.Kind.ToString(),
    };

    public static IReadOnlyList<IReadOnlyList<string>> Cells(Matrix<double> m) =>
        Enumerable.Range(0, m.RowCount).Select(r => (IReadOnlyList<string>)Enumerable.Range(0, m.ColumnCount).Select(c => Number(m[r, c])).ToList()).ToList();

    /// <summary>An engine error as a sentence: its hint or detail where it has one, else its code.</summary>
    public static string Error(EngineError? error)
    {
        if (error is null)
            return "Could not evaluate.";
        foreach (var slot in new[] { "hint", "detail", "reason", "message", "input" })
            if (error.Slots.TryGetValue(slot, out var text) && text is string s && s.Length > 0)
                return error.Code + ": " + s;
        return error.Code;
    }
}
