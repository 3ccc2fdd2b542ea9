/*
 * Defines immutable carriers for a financial calculator's display and paper tape: register chips,
 * tape lines, and batches that group lines under a kind, context and currency. Batches are built
 * only through their static factories.
 */
using System.Numerics;

namespace Meldero.Desktop.Input;

public sealed record FinancialRegisterChip(
    string Label,
    string ValueText,
    bool IsNegative,
    bool IsSolved);

public sealed record FinancialTapeLine(
    string Label,
    string Value,
    bool IsNegative = false,
    bool IsTotal = false,
    bool IsDateStamp = false,
    decimal? Amount = null,
    bool FeedsAccumulator = false)
{
    /// <summary>
    /// Builds a line with an empty label, the text as its value, and every flag default except
    /// IsDateStamp.
    /// </summary>
    public static FinancialTapeLine DateStamp(string text) =>
        new(string.Empty, text, IsDateStamp: true);
}

public sealed class FinancialTapeBatch
{
    /// <summary>
    /// Private, so each batch comes from a factory that fixes its kind.
    /// </summary>
    private FinancialTapeBatch(
        FinancialTapeBatchKind kind,
        string context,
        string currency,
        IReadOnlyList<FinancialTapeLine> lines)
    {
        Kind = kind;
        Context = context;
        Currency = currency;
        Lines = lines;
    }

    public FinancialTapeBatchKind Kind { get; }
    public string Context { get; }
    public string Currency { get; }
    public IReadOnlyList<FinancialTapeLine> Lines { get; }

    /// <summary>
    /// Only Receipt lets the caller set the context; the other factories use "CALC".
    /// </summary>
    public static FinancialTapeBatch Receipt(
        string context,
        string currency,
        IReadOnlyList<FinancialTapeLine> lines) =>
        new(FinancialTapeBatchKind.Receipt, context, currency, lines);


    public static FinancialTapeBatch Printing(
        string currency,
        IReadOnlyList<FinancialTapeLine> lines) =>
        new(FinancialTapeBatchKind.Printing, "CALC", currency, lines);

    /// <summary>
    /// Passes an empty array, so Lines is an empty list rather than null.
    /// </summary>
    public static FinancialTapeBatch CloseCard(string currency) =>
        new(FinancialTapeBatchKind.CloseCard, "CALC", currency, Array.Empty<FinancialTapeLine>());
}
