/*
 * Signatures for matrix operations that take value arguments and return an engine result, one
 * variant also taking a cancellation token.
 */
namespace Meldero.Engine.Leibniz.Matrices;

public delegate EngineResult<Value> MatrixFunction(IReadOnlyList<Value> args);

public delegate EngineResult<Value> MatrixCancellableFunction(IReadOnlyList<Value> args, System.Threading.CancellationToken ct);
