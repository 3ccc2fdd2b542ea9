using Meldero.Engine.Connectors.Registry;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Numeric;
using Meldero.Engine.Leibniz.Units;
using Meldero.Engine.Tape.Session;

namespace Meldero.Desktop.Tape;

/// <summary>The desktop's tape session: one <see cref="TapeService"/> over Church and the Leibniz engine.</summary>
public sealed class DesktopTapeSession
{
    public DesktopTapeSession(IConnectorRegistry? connectors = null, IConnectorContext? connectorContext = null)
    {
        Context = new RunContext(new NumericFunctionRegistry(), new UnitRegistry(), connectors, connectorContext);
        Tape = new TapeService(
            new ChurchTapeInputParser(),
            new ExpressionEvaluator(new FunctionDispatcher()),
            Context,
            connectorContext: connectorContext);
    }

    public TapeService Tape { get; }

    /// <summary>The session's run context, with the program's connectors.</summary>
    public RunContext Context { get; }
}
