namespace Meldero.Desktop.Input;

/// <summary>
/// The calculator's input seam (architecture §4.2): keys, any physical keyboard, button taps
/// and the display's spoken description all call <see cref="Execute"/> - one command surface,
/// no duplicated key logic anywhere upstream (review criterion §29.3-#7). Implementations are
/// the pure <c>CalculatorInput</c> view-model core and the <c>AccessibleCalculatorInput</c>
/// decorator that wraps it.
/// </summary>
public interface ICalculatorInput
{
    /// <summary>Executes one command exactly as the corresponding key would.</summary>
    void Execute(CalcCommand command);

    /// <summary>The current composition state, the projection's source of truth.</summary>
    CalcInputState State { get; }

    /// <summary>
    /// Raised after every state change - including a state-preserving rejection, in which the
    /// preserved state is reported as changed (mirrors the driver's onChange),
    /// so re-projection and the polite typed/clear announcements have a single hook.
    /// </summary>
    event EventHandler<CalcInputChanged>? Changed;
}
