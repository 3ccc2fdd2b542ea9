using System.Globalization;
using Meldero.Engine.Connectors.Registry;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Leibniz.Units;

namespace Meldero.Engine.Leibniz;

/// <summary>Angle unit used by trigonometric functions.</summary>
public enum AngleMode
{
    Degrees,
    Radians,
    Grads,
}

/// <summary>Kind of request sent to an external connector.</summary>
public enum ConnectorRequestKind
{
    CurrencyConvert,
    CurrencyExchangeRate,
}

/// <summary>Decision taken after a debugger step notification.</summary>
public enum DebugStepDecision
{
    StepOver,
    Continue,
    Abort,
}

/// <summary>Severity of an engine error.</summary>
public enum ErrorSeverity
{
    Warning,
    Error,
    Fatal,
}

/// <summary>Final status of a sequence run.</summary>
public enum RunStatus
{
    Completed,
    Cancelled,
    Faulted,
}

/// <summary>Kind of a Leibniz value.</summary>
public enum ValueKind
{
    Decimal,
    BigInteger,
    Complex,
    Rational,
    Matrix,
    Bag,
    Date,
    Duration,
    Text,
    Bool,
    Missing,
}

/// <summary>Controls step-by-step execution of a running sequence.</summary>
public interface IDebugStepController
{
    bool StepMode { get; }

    event EventHandler<DebugStepEventArgs> StepRequested;

    /// <summary>
    /// Running the sequence waits on the returned decision, so a Task that never completes blocks
    /// that run.
    /// </summary>
    Task<DebugStepDecision> NotifyStepAsync(IrStatement statement, CancellationToken ct);
}

/// <summary>Dispatches engine work onto the engine's execution context.</summary>
public interface IEngineDispatcher
{
    Task<T> DispatchAsync<T>(Func<CancellationToken, T> work, CancellationToken ct);

    Task DispatchAsync(Action<CancellationToken> work, CancellationToken ct);

    Task<T> DispatchAsync<T>(Func<CancellationToken, Task<T>> work, CancellationToken ct);
}

/// <summary>Produces a localized message for an engine error.</summary>
public interface IErrorMessageProvider
{
    string Get(EngineError error, CultureInfo? culture = null);
}

/// <summary>Resolves the outcome of a name without hiding its error.</summary>
public interface IErrorTransparentResolver
{
    /// <summary>
    /// Unlike IEvalContext.ResolveVariable, which returns a nullable Value, a failure here comes
    /// back as an EngineResult error.
    /// </summary>
    EngineResult<Value> ResolveOutcome(string name);
}

/// <summary>Context available while evaluating an expression.</summary>
public interface IEvalContext
{
    IFunctionRegistry Functions { get; }

    IUnitRegistry Units { get; }

    Value? ResolveVariable(string name);
}

/// <summary>Evaluates an IR expression in a context.</summary>
public interface IExpressionEvaluator
{
    EngineResult<Value> Evaluate(IrExpression expr, IEvalContext ctx);
}

/// <summary>Looks up and enumerates function descriptors.</summary>
public interface IFunctionRegistry
{
    bool TryGet(string name, out FunctionDescriptor desc);

    IEnumerable<FunctionDescriptor> Enumerate();
}

/// <summary>A source of additional functions that can be invoked by name.</summary>
public interface ILeibnizFunctionSource
{
    /// <summary>
    /// False means the name is not handled by this source. True means it was handled, even if
    /// result holds a failure.
    /// </summary>
    bool TryInvoke(string name, IReadOnlyList<Value> args, FunctionInvocationContext context, out EngineResult<Value> result);

    bool TryGet(string name, out FunctionDescriptor descriptor);
}

/// <summary>Context available while running a sequence.</summary>
public interface IRunContext : IEvalContext
{
    /// <summary>
    /// Adds a value to the run's tape output, with an optional annotation.
    /// </summary>
    void EmitTape(Value value, string? annotation = null);

    IConnectorRegistry Connectors { get; }

    IConnectorContext ConnectorContext { get; }

    IEngineDispatcher Dispatcher { get; }

    IDebugStepController Debugger { get; }

    void SetVariable(string name, Value value);

    IReadOnlyList<ILeibnizFunctionSource> CustomFunctions { get; }
}

/// <summary>Looks up stored sequences by name.</summary>
public interface ISequenceRegistry
{
    bool TryGet(string name, out CatenaSequenceFile file);

    bool TryGetDescriptor(string name, out FunctionDescriptor descriptor);
}

/// <summary>Runs an IR document.</summary>
public interface ISequenceRunner
{
    Task<RunOutcome> RunAsync(IrDocument doc, IRunContext ctx, CancellationToken ct);
}

/// <summary>Produces localized strings by key.</summary>
public interface IStringProvider
{
    string Get(string key, IReadOnlyDictionary<string, object?>? args = null, CultureInfo? culture = null);
}

/// <summary>Resolves, adds and enumerates units.</summary>
public interface IUnitRegistry
{
    /// <summary>
    /// Takes a unit expression string and returns the resolved Unit.
    /// </summary>
    Unit Resolve(string expr);

    void Add(Unit unit);

    IEnumerable<Unit> Enumerate();
}
