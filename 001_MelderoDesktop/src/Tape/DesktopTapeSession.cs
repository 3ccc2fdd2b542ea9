using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Units;
using Meldero.Engine.Tape.Session;

namespace Meldero.Desktop.Tape;

/// <summary>The desktop's tape session: one <see cref="TapeService"/> over Church and the Leibniz engine.</summary>
public sealed class DesktopTapeSession
{
    public DesktopTapeSession()
    {
        var functions = new FunctionDispatcher();
        Tape = new TapeService(
            new ChurchTapeInputParser(),
            new ExpressionEvaluator(functions),
            new RunContext(functions, new UnitRegistry()));
    }

    public TapeService Tape { get; }
}
