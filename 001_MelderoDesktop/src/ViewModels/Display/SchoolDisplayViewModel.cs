using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Input;

namespace Meldero.Desktop.ViewModels.Display;

/// <summary>
/// Projects <see cref="SchoolCalculatorMachine"/> into the textbook display: the line being
/// keyed with its cursor, then the result as its exact form or its decimal, the other one small
/// beside it, and S⇔D to swap them.
/// </summary>
[Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed partial class SchoolDisplayViewModel : DisplayViewModel
{
    private readonly SchoolCalculatorMachine _machine;

    [ObservableProperty] private IReadOnlyList<SchoolEchoNode> _echoNodes = Array.Empty<SchoolEchoNode>();
    [ObservableProperty] private IReadOnlyList<SchoolEchoNode> _exactNodes = Array.Empty<SchoolEchoNode>();
    [ObservableProperty] private string _decimalHeadline = string.Empty;
    [ObservableProperty] private string _headlineEllipsis = string.Empty;
    [ObservableProperty] private string _decimalGhost = string.Empty;
    [ObservableProperty] private bool _exactIsHeadline;
    [ObservableProperty] private bool _showExactGhost;
    [ObservableProperty] private bool _hasExact;
    [ObservableProperty] private bool _hasResult;
    [ObservableProperty] private bool _isEditing = true;

    public SchoolDisplayViewModel(SchoolCalculatorMachine machine)
        : base(machine)
    {
        _machine = machine;
        _machine.Changed += OnMachineChanged;
        ProjectTextbook(machine.Textbook);
    }

    [RelayCommand]
    private void ToggleSD() => Input.Execute(new CalcCommand.ToggleSD());

    private void OnMachineChanged(object? sender, CalcInputChanged e) => ProjectTextbook(_machine.Textbook);

    private void ProjectTextbook(SchoolTextbookState state)
    {
        EchoNodes = state.EchoNodes;
        IsEditing = state.IsEditing;
        HasResult = state.HasResult;
        HasExact = state.HasExact;
        ExactNodes = state.ExactNodes;
        ExactIsHeadline = state.ShowExact;
        ShowExactGhost = state.HasExact && !state.ShowExact;
        var (ghost, cut) = SplitHeadline(state.DecimalText);
        DecimalGhost = state.HasExact ? "≈ " + ghost + cut : string.Empty;
        // An error shows whole in the headline; a long decimal is cut with a marker.
        (DecimalHeadline, HeadlineEllipsis) = state.ErrorText.Length > 0
            ? (state.ErrorText, string.Empty)
            : SplitHeadline(state.DecimalText);
    }

    /// <summary>[DEG/RAD/GRAD] [S] [A] [CTRL] [mode]: each modifier lights while it waits for its key.</summary>
    protected override void BuildAnnunciators(CalcInputState state)
    {
        var textbook = ((SchoolCalculatorMachine)Input).Textbook;
        Annunciators.Clear();
        Annunciators.Add(new AnnunciatorItem(AngleModeLabel(state.AngleMode), Active: false));
        Annunciators.Add(new AnnunciatorItem("S", textbook.Shift));
        Annunciators.Add(new AnnunciatorItem("A", textbook.Alpha));
        Annunciators.Add(new AnnunciatorItem("CTRL", textbook.Third));
        Annunciators.Add(new AnnunciatorItem(NumberModeLabel(state), false));
    }

    public override void Dispose()
    {
        _machine.Changed -= OnMachineChanged;
        base.Dispose();
    }
}
