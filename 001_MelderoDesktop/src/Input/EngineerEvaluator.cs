using System.Globalization;
using System.Text.RegularExpressions;
using Meldero.Desktop.Tape;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Units;
using Meldero.Engine.Tape.Computation;

namespace Meldero.Desktop.Input;

/// <summary>
/// The Engineer calculator's evaluator: each line is an entry of the desktop tape session (so its
/// result reaches the tape), parsed by Church with the engine's functions and units.
/// </summary>
public sealed class EngineerEvaluator : ICalcEvaluator
{
    private readonly CalcEvaluator _calc;

    private EngineerEvaluator(DesktopTapeSession session, IFunctionRegistry functions, IUnitRegistry units, AngleMode angleMode)
    {
        _calc = new CalcEvaluator(session.Tape);
        Functions = functions;
        Units = units;
        AngleMode = angleMode;
    }

    public IFunctionRegistry Functions { get; }
    public IUnitRegistry Units { get; }

    /// <summary>The angle mode the session's trigonometry uses.</summary>
    public AngleMode AngleMode { get; }

    public static EngineerEvaluator Create(DesktopTapeSession session, IFunctionRegistry functions, IUnitRegistry units, AngleMode angleMode)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(functions);
        ArgumentNullException.ThrowIfNull(units);
        return new EngineerEvaluator(session, functions, units, angleMode);
    }

    /// <summary>
    /// A constant's catalogue name (what the Constants surface inserts, and the π key's pi) is given
    /// its value; the e key's e is the catalogue's euler_e.
    /// </summary>
    public CalcEvalResult Evaluate(string linearSource) => _calc.Evaluate(ConstantName.Replace(linearSource, m =>
        ConstantsCatalog.TryGet(m.Value == "e" ? "euler_e" : m.Value, out var c) ? "(" + c.ToDecimal().ToString(CultureInfo.InvariantCulture) + ")" : m.Value));

    private static readonly Regex ConstantName = new(@"(?<![\w.]|->\s*)[A-Za-z_]\w*\b(?!\s*\()", RegexOptions.Compiled);

    /// <summary>Ignored: the local values are always the live session's.</summary>
    public void ReplaceRecoveredEntry(Meldero.Engine.Tape.Session.TapeEntryId id, decimal value, string display)
    {
    }
}
