using Meldero.Build;

namespace Meldero.Desktop.ViewModels;

/// <summary>Row kinds for the docked receipt paper.</summary>
public enum DockedTapeRowKind
{
    Value,
    Subtotal,
    Tax,
}

/// <summary>
/// Immutable docked-paper row. Values, subtotals, and tax share one
/// receipt grid: operation · right-aligned number · optional comment.
/// </summary>
[ReactorObfuscation(Exclude = true)]
public sealed class DockedTapeRow
{
    /// <summary>
    /// Private: rows come only from the three factories, so Kind always matches the row's shape.
    /// </summary>
    private DockedTapeRow(
        DockedTapeRowKind kind,
        string operation,
        string value,
        bool isNegative,
        string? comment)
    {
        Kind = kind;
        Operation = operation;
        Value = value;
        IsNegative = isNegative;
        Comment = comment;
    }

    public DockedTapeRowKind Kind { get; }

    /// <summary>Operation gutter: sign, GT, labels, or empty for plain values.</summary>
    public string Operation { get; }

    /// <summary>Right-aligned value column text.</summary>
    public string Value { get; }

    public bool IsNegative { get; }

    public string? Comment { get; }

    /// <summary>
    /// Exactly one of these three flags is true for any row.
    /// </summary>
    public bool IsValue => Kind == DockedTapeRowKind.Value;
    public bool IsSubtotal => Kind == DockedTapeRowKind.Subtotal;
    public bool IsTax => Kind == DockedTapeRowKind.Tax;
    /// <summary>
    /// Null and empty both count as absent here.
    /// </summary>
    public bool HasOperation => !string.IsNullOrEmpty(Operation);
    public bool HasComment => !string.IsNullOrEmpty(Comment);

    /// <summary>
    /// Operation defaults to empty, so a plain value row has no gutter text.
    /// </summary>
    public static DockedTapeRow ForValue(string value, bool isNegative, string? comment = null, string operation = "")
    {
        return new DockedTapeRow(DockedTapeRowKind.Value, operation, value, isNegative, comment);
    }

    public static DockedTapeRow ForSubtotal(string label, string value, string? comment = null)
    {
        // Subtotal and tax rows are never negative; their label sits in the Operation gutter.
        return new DockedTapeRow(DockedTapeRowKind.Subtotal, label, value, false, comment);
    }

    public static DockedTapeRow ForTax(string label, string value, string? comment = null)
    {
        return new DockedTapeRow(DockedTapeRowKind.Tax, label, value, false, comment);
    }
}
