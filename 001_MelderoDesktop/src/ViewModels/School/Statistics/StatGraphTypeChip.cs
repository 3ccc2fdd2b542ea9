/*
 * Holds a graph type and its display label as fixed values, plus an observable IsSelected flag
 * that raises change notification whenever it is set or cleared.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Meldero.Desktop.ViewModels.School.Statistics;

/// <summary>A selectable graph type chip.</summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class StatGraphTypeChip : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public StatGraphTypeChip(StatGraphType type, string label)
    {
        Type = type;
        Label = label;
    }

    public StatGraphType Type { get; }

    public string Label { get; }
}
