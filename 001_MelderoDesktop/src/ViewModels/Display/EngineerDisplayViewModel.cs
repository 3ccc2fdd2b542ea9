using Meldero.Desktop.Input;

namespace Meldero.Desktop.ViewModels.Display;

/// <summary>
/// The Engineer calculator's display: the shared display projection, with the annunciators the
/// Engineer keys switch (angle mode, 2nd, 3rd, ENG, exact S⇔D).
/// </summary>
public sealed class EngineerDisplayViewModel : DisplayViewModel
{
    public EngineerDisplayViewModel(EngineerCalculatorMachine machine) : base(machine)
    {
        Machine = machine;
        // The base constructor projected before Machine was set; project the annunciators again.
        BuildAnnunciators(machine.State);
    }

    public EngineerCalculatorMachine Machine { get; }

    protected override void BuildAnnunciators(CalcInputState state)
    {
        Annunciators.Clear();
        Annunciators.Add(new AnnunciatorItem(AngleModeLabel(state.AngleMode), false));
        if (Machine is null)
            return;
        Annunciators.Add(new AnnunciatorItem("2nd", Machine.SecondActive));
        Annunciators.Add(new AnnunciatorItem("3rd", Machine.ThirdActive));
        Annunciators.Add(new AnnunciatorItem("ENG", Machine.Engineering));
        Annunciators.Add(new AnnunciatorItem("S⇔D", Machine.ExactShown));
        Annunciators.Add(new AnnunciatorItem(NumberModeLabel(state), false));
    }
}
