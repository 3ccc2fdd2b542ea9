using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Numeric;
using Meldero.Engine.Leibniz.Units;
using Meldero.Engine.Tape.Session;

namespace Meldero.Desktop.Tape;

/// <summary>The desktop's tape session: one <see cref="TapeService"/> over Church and the Leibniz engine.</summary>
public sealed class DesktopTapeSession
{
    public DesktopTapeSession()
    {
        Tape = new TapeService(
            new ChurchTapeInputParser(),
            new ExpressionEvaluator(new FunctionDispatcher()),
            new RunContext(new NumericFunctionRegistry(), new UnitRegistry()));
    }

    public TapeService Tape { get; }
}
