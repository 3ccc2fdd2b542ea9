/*
 * Signature for a numeric function: value arguments plus evaluation options, giving an engine
 * result.
 */
namespace Meldero.Engine.Leibniz.Numeric;

public delegate EngineResult<Value> NumericFunction(IReadOnlyList<Value> args, NumericEvalOptions options);
