using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Meldero.Desktop.Statistics;
using Meldero.Engine.Leibniz;

namespace Meldero.Desktop.ViewModels.School.Statistics;

/// <summary>
/// The common ground of the Test and Interval screens: a choice of calculation, its input fields
/// (lists and numbers, then the screen's own trailing field), a call into Leibniz and the figures.
/// </summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public abstract partial class StatInferenceViewModel : ObservableObject
{
    private readonly StatisticsEngine _engine;

    [ObservableProperty] private StatInferenceType _selectedType;
    [ObservableProperty] private bool _hasResult;
    [ObservableProperty] private string? _errorCode;

    protected StatInferenceViewModel(StatisticsEngine engine, IReadOnlyList<StatColumn> columns,
        IReadOnlyList<StatInferenceType> types)
    {
        _engine = engine;
        Columns = columns;
        Types = types;
        _selectedType = types[0];
        RebuildFields();
    }

    public IReadOnlyList<StatColumn> Columns { get; }
    public IReadOnlyList<StatInferenceType> Types { get; }

    /// <summary>The selected type's inputs in argument order, then the trailing field.</summary>
    public ObservableCollection<StatField> Fields { get; } = new();

    /// <summary>The result's figures, label and value.</summary>
    public ObservableCollection<StatCell> Figures { get; } = new();

    partial void OnSelectedTypeChanged(StatInferenceType value)
    {
        RebuildFields();
        Compute();
    }

    /// <summary>Computes again, after the lists changed.</summary>
    public void Refresh() => Compute();

    private void RebuildFields()
    {
        Fields.Clear();
        foreach (var spec in SelectedType.Fields)
            Fields.Add(new StatField(spec.Label, spec.Kind, Columns, spec.Column, spec.DefaultValue, null, Compute));
        AddTrailingField();
    }

    /// <summary>Adds the screen's own last field (the level or significance).</summary>
    protected virtual void AddTrailingField()
    {
    }

    /// <summary>The significance level the call ends with.</summary>
    protected virtual double TrailingAlpha() => 0.05;

    protected abstract void Compute();

    /// <summary>Calls the selected function on the fields (lists as bags, numbers as numbers) and alpha.</summary>
    protected StatInvoke Evaluate(out double alpha)
    {
        alpha = TrailingAlpha();
        var args = new List<Value>();
        foreach (var field in Fields.Take(SelectedType.Fields.Count))
            args.Add(field.IsList ? StatisticsEngine.List(field.Data) : StatisticsEngine.Number(field.Value));
        args.Add(StatisticsEngine.Number((decimal)alpha));
        return _engine.Invoke(SelectedType.Function, args);
    }

    /// <summary>A number of the result, or null for a missing figure.</summary>
    protected static decimal? Dec(Value value) => value.Kind == ValueKind.Decimal ? value.AsDecimal : null;

    /// <summary>A number of the result as the screens show it; a missing figure shows as a dash.</summary>
    protected static string Fmt(Value value) => Dec(value) is { } d ? StatFormat.Number(d) : "—";
}
