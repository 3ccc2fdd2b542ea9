using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Meldero.Desktop.ViewModels.School.Statistics;

/// <summary>The fixed description of one input of a test, interval or distribution: label, kind, default list index or value.</summary>
public sealed record StatFieldSpec(string Label, StatFieldKind Kind, int Column, decimal DefaultValue = 0m);

/// <summary>One calculation a test or interval screen offers: its name, Leibniz function, family (z, t, χ², F) and inputs.</summary>
public sealed record StatInferenceType(string Name, string Function, string Family, IReadOnlyList<StatFieldSpec> Fields)
{
    public override string ToString() => Name;
}

/// <summary>
/// One editable input: a list slot picks one of the statistics lists, a scalar slot takes a typed number.
/// Every accepted change calls back the owner, which computes again.
/// </summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class StatField : ObservableObject
{
    private readonly Action? _onChanged;

    [ObservableProperty] private StatColumn? _selectedColumn;
    [ObservableProperty] private string _valueText;

    /// <summary>True while the typed text is not a number.</summary>
    [ObservableProperty] private bool _highlight;

    public StatField(string label, StatFieldKind kind, IReadOnlyList<StatColumn> columns, int column,
        decimal value = 0m, string? unit = null, Action? onChanged = null)
    {
        Label = label;
        Kind = kind;
        Columns = columns;
        Unit = unit;
        Value = value;
        _valueText = value.ToString(CultureInfo.InvariantCulture);
        _selectedColumn = columns.Count == 0 ? null : columns[Math.Clamp(column, 0, columns.Count - 1)];
        _onChanged = onChanged;
    }

    public string Label { get; }
    public StatFieldKind Kind { get; }
    public IReadOnlyList<StatColumn> Columns { get; }
    public string? Unit { get; }
    public bool IsList => Kind == StatFieldKind.List;
    public bool IsScalar => Kind == StatFieldKind.Scalar;

    /// <summary>The last number the text held.</summary>
    public decimal Value { get; private set; }

    /// <summary>The chosen list's values (empty for a scalar slot).</summary>
    public IReadOnlyList<decimal> Data => SelectedColumn?.Data ?? [];

    partial void OnSelectedColumnChanged(StatColumn? value) => _onChanged?.Invoke();

    partial void OnValueTextChanged(string value)
    {
        Highlight = !TryParse(value, out var parsed);
        if (!Highlight)
            Value = parsed;
        _onChanged?.Invoke();
    }

    /// <summary>Reads a number in the invariant form, taking the typographic minus too.</summary>
    public static bool TryParse(string? text, out decimal value) =>
        decimal.TryParse((text ?? string.Empty).Trim().Replace('−', '-'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
