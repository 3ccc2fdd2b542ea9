using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Meldero.Desktop.Input;
using Meldero.Desktop.Localisation;

namespace Meldero.Desktop.ViewModels.School;

/// <summary>Calculate's "show working": each evaluated line with what it gave, newest last.</summary>
public sealed partial class SchoolWorkingViewModel : ObservableObject, IDisposable
{
    private readonly SchoolCalculatorMachine _machine;

    public SchoolWorkingViewModel(SchoolCalculatorMachine machine)
    {
        _machine = machine ?? throw new ArgumentNullException(nameof(machine));
        _machine.Evaluated += OnEvaluated;
        _footer = Loc.Get("school.calculate.workingFooter", 0);
    }

    public ObservableCollection<SchoolWorkingEntry> Entries { get; } = new();

    /// <summary>How many lines the working holds.</summary>
    [ObservableProperty]
    private string _footer;

    private void OnEvaluated(object? sender, SchoolEvaluatedEventArgs e)
    {
        Entries.Add(new SchoolWorkingEntry(e.Input, e.Result));
        Footer = Loc.Get("school.calculate.workingFooter", Entries.Count);
    }

    public void Dispose() => _machine.Evaluated -= OnEvaluated;
}

/// <summary>One line of the working: what was keyed and what it gave.</summary>
public sealed record SchoolWorkingEntry(IReadOnlyList<SchoolEchoNode> Input, IReadOnlyList<SchoolEchoNode> Result);
