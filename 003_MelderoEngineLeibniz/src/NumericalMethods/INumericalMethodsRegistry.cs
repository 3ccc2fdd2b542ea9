/*
 * Declares three shapes for numerical-method functions: plain, cancellable, or driven by a
 * callable expression through a bridge. Also gives enums that choose the quadrature, interpolation
 * and minimization algorithm, plus linear-program outcomes.
 */
using Meldero.Engine.Leibniz.Ir;

namespace Meldero.Engine.Leibniz.NumericalMethods;

public delegate EngineResult<Value> NumericalMethodsFunction(IReadOnlyList<Value> args);

public delegate EngineResult<Value> NumericalMethodsCancellableFunction(IReadOnlyList<Value> args,
	System.Threading.CancellationToken ct);

/// <summary>
/// The callable expression arrives apart from the other arguments, which come in rest.
/// </summary>
public delegate EngineResult<Value> NumericalMethodsCallableFunction(
	CallableBridge bridge,
	IrExpression callable,
	IReadOnlyList<Value> rest,
	System.Threading.CancellationToken ct);

public enum QuadratureMethod
{
    GaussKronrod,
    TanhSinh
}

public enum InterpolationMethod
{
    CubicSpline,
    Akima,
    MonotoneCubic
}

public enum MinimizeMethod
{
    NelderMead,
    Bfgs
}

/// <summary>
/// Internal, unlike the other enums here, so it is visible only inside this assembly.
/// </summary>
internal enum LpStatus
{
    Optimal,
    Infeasible,
    Unbounded
}
