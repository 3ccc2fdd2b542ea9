using Meldero.Engine.Tape.Computation;
using Meldero.Engine.Tape.Session;

namespace Meldero.Desktop.Input;

/// <summary>
/// The calculator's evaluation pipeline seen at its narrow waist: one edited line of input
/// (the linear syntax) in, one value back out, the same seam every later consumer uses
/// (architecture §6, §4.3).
///
/// One implementation evaluates locally through Church (<c>Meldero.Engine.Tape.CalcEvaluator</c>);
/// A decorator first tries the driver and falls through to Church on a
/// driver reject (§14.3), so the fallback is structural and nothing upstream changes. The
/// interface carries the recovery hook (post-addendum A item 1) - replacing a recovered entry's
/// result - which the local implementation ignores: its values are always a live session's.
/// </summary>
public interface ICalcEvaluator
{
    /// <summary>
    /// Compiles and evaluates one linear-syntax line. <paramref name="linearSource"/> is the
    /// full swap form (<c>[-]N[OPN[-]M ...][=]</c> for arithmetic, or a plain <c>name(args)</c>
    /// function call - architecture §6 produces both; the driver's own [sinCos -> sin and cos]
    /// space-split convention is irrelevant here because both the TypeScript and Avalonia drivers
    /// forward the evaluate line verbatim, splitting on <c>=</c>, <c>(</c> and the operators
    /// themselves): the host owns every decision of grammar; <c>evaluateForLinearCalc</c> owns
    /// evaluation alone (CalcEvalClient.ts:11-12).
    /// </summary>
    CalcEvalResult Evaluate(string linearSource);

    /// <summary>
    /// Replaces the local evaluator's stored value for a recovered entry on the closed
    /// operand path (<see cref="Pipeline.TapeLog.Evaluate"/>, <see cref="Pipeline.TapeLog.EvaluateDescriptor"/>);
    /// a later float line referencing the entry then computes from the restored normalized number.
    /// </summary>
    public void ReplaceRecoveredEntry(TapeEntryId id, decimal value, string display);
}
