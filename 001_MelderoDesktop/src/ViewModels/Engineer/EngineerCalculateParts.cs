using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Input;
using Meldero.Engine.Leibniz;

namespace Meldero.Desktop.ViewModels.Engineer;

/// <summary>One evaluated line of the Engineer calculator: what was typed and what it gave.</summary>
public sealed record EngineerHistoryEntry(string Expression, string ResultText, Value Result);

/// <summary>A stored name as a row: its name, its value, and a press that inserts the name.</summary>
public sealed partial class EngineerVariableRowViewModel
{
    private readonly EngineerCalculatorMachine _machine;

    public EngineerVariableRowViewModel(EngineerVariable variable, EngineerCalculatorMachine machine)
    {
        ArgumentNullException.ThrowIfNull(variable);
        _machine = machine ?? throw new ArgumentNullException(nameof(machine));
        Name = variable.Name;
        ValueText = variable.ValueText;
    }

    public string Name { get; }
    public string ValueText { get; }

    [RelayCommand]
    private void Insert() => _machine.InsertName(Name);
}
