using System.Collections.Generic;
using Meldero.Build;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Meldero.Desktop.ViewModels.School.Statistics;

/// <summary> Immutable description of a single distribution: its display name, its key, whether it is continuous,
/// the ordered parameter fields, and the default point value. </summary>
public sealed record DistSpec(string Name, string Key, bool Continuous,
    IReadOnlyList<StatFieldSpec> Parameters, decimal DefaultPoint);

/// <summary>Sidebar chip view-model: one per registered distribution.</summary>
[ReactorObfuscation(Exclude = true)]
public sealed partial class DistChip : ObservableObject
{
    /// <summary>
    /// Spec is fixed at construction, so Name never changes and needs no change notification.
    /// </summary>
    public DistChip(DistSpec spec) => Spec = spec;

    public DistSpec Spec { get; }
    public string Name => Spec.Name;

    /// <summary>
    /// Selection is the chip's only mutable state.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}
