using Meldero.Desktop.Input;
using Meldero.Engine.Tape.Computation;
using Meldero.Engine.Tape.Session;

namespace Meldero.Desktop.Tape;

/// <summary>Evaluates the calculator's lines locally, as entries of the desktop tape session.</summary>
public sealed class TapeSessionCalcEvaluator : ICalcEvaluator
{
    private readonly CalcEvaluator _calc;

    public TapeSessionCalcEvaluator(DesktopTapeSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        _calc = new CalcEvaluator(session.Tape);
    }

    public CalcEvalResult Evaluate(string linearSource) => _calc.Evaluate(linearSource);

    /// <summary>Ignored: the local values are always the live session's.</summary>
    public void ReplaceRecoveredEntry(TapeEntryId id, decimal value, string display)
    {
    }
}
