/*
 * Runs the matrix functions and the numerical methods through a shared FunctionDispatcher and
 * checks each result against a value worked out by hand. Plain functions go through Call, which
 * asserts both that the name resolved and that the result succeeded. Callable-taking methods go
 * through Callable with an InlineDispatcher. That dispatcher runs the work on the calling thread,
 * so the returned task is already finished.
 */
using MathNet.Numerics.LinearAlgebra;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Leibniz.Numeric;
using Xunit;

namespace Meldero.Tests.Leibniz;

public class MatrixAndNumericalTests
{
    private static readonly FunctionDispatcher Functions = new();

    /// <summary>
    /// TryInvoke returning true only means the name was found. Success or failure of the
    /// computation is carried separately in result.IsSuccess, and the error code becomes the
    /// assertion message.
    /// </summary>
    private static Value Call(string name, params Value[] args)
    {
        Assert.True(Functions.TryInvoke(name, args, NumericEvalOptions.Default, default, out var result));
        Assert.True(result.IsSuccess, result.Error?.Code);
        return result.Value;
    }

    private static Value Matrix(double[,] a) => Value.Matrix(Matrix<double>.Build.DenseOfArray(a));

    [Fact]
    public void DeterminantAndInverse()
    {
        var m = Matrix(new double[,] { { 4, 7 }, { 2, 6 } });

        // The determinant is 4·6 − 7·2 = 10, compared to 9 decimal places.
        Assert.Equal(10.0, (double)Call("det", m).AsDecimal, 9);
        var inverse = Call("inverse", m).AsMatrix;
        // The inverse is the adjugate over 10: [[6, −7], [−2, 4]] / 10.
        var expected = Matrix<double>.Build.DenseOfArray(new double[,] { { 0.6, -0.7 }, { -0.2, 0.4 } });
        Assert.True((inverse - expected).FrobeniusNorm() < 1e-12);
    }

    [Fact]
    public void EigenvaluesAndCholeskyFailure()
    {
        var eigen = Call("eigenvalues", Matrix(new double[,] { { 2, 1 }, { 1, 2 } })).AsBag;
        // The eigenvalues of [[2,1],[1,2]] are 2 ± 1. Rounding to 9 places absorbs floating error,
        // and the assertion expects them in ascending order.
        Assert.Equal([1.0, 3.0], eigen.Select(v => Math.Round((double)v.AsDecimal, 9)));

        // [[1,2],[2,1]] has eigenvalues −1 and 3, so it is not positive definite. The call
        // resolves but reports failure.
        Assert.True(Functions.TryInvoke("cholesky", [Matrix(new double[,] { { 1, 2 }, { 2, 1 } })],
            NumericEvalOptions.Default, default, out var failed));
        Assert.False(failed.IsSuccess);
    }

    [Fact]
    public void AccessAndColumnOfAnInfiniteCellFailWithoutThrowing()
    {
        var m = Matrix(new double[,] { { 1, double.PositiveInfinity } });

        // Index (1, 2) selects the infinite cell, and column 2 of mat_to_list contains it. Both
        // must come back as failed results, not exceptions.
        Assert.True(Functions.TryInvoke("access", [m, Value.Decimal(1m), Value.Decimal(2m)], NumericEvalOptions.Default, default, out var cell));
        Assert.False(cell.IsSuccess);
        Assert.True(Functions.TryInvoke("mat_to_list", [m, Value.Decimal(2m)], NumericEvalOptions.Default, default, out var column));
        Assert.False(column.IsSuccess);
    }

    [Fact]
    public void AkimaSplineThroughTwoPointsIsTheStraightLine()
    {
        Value Bag(params decimal[] items) => Value.Bag(items.Select(i => Value.Decimal(i)).ToArray());

        // With only the points (0,0) and (1,2), the spline is y = 2x, so x = 0.25 gives 0.5.
        Assert.Equal(0.5, (double)Call("spline_akima", Bag(0, 1), Bag(0, 2), Value.Decimal(0.25m)).AsDecimal, 12);
    }

    [Fact]
    public void RootAndIntegralOfCallables()
    {
        var x = new VariableReference { Name = "x" };
        var square = RecursionTests.Binary("*", x, x);

        // The root of x² − 2 on [0, 2] is √2 ≈ 1.41421356. The integral of x² over [0, 1] is 1/3.
        Assert.Equal(1.41421356, (double)Callable("solve_root", RecursionTests.Binary("-", square, new NumberLiteral { Value = "2" }),
            Value.Decimal(0m), Value.Decimal(2m)).AsDecimal, 8);
        Assert.Equal(1.0 / 3.0, (double)Callable("integrate", square, Value.Decimal(0m), Value.Decimal(1m)).AsDecimal, 9);
    }

    private static Value Callable(string name, IrExpression f, params Value[] rest)
    {
        Assert.True(Functions.NumericalMethods.TryInvokeCallable(name, RecursionTests.Bridge(), f, rest,
            new InlineDispatcher(), default, out var task));
        var result = task.GetAwaiter().GetResult();
        Assert.True(result.IsSuccess, result.Error?.Code);
        return result.Value;
    }

    private sealed class InlineDispatcher : IEngineDispatcher
    {
        /// <summary>
        /// Each overload invokes the work immediately on the calling thread. Because of that,
        /// GetAwaiter().GetResult() in Callable never waits on another thread.
        /// </summary>
        public Task<T> DispatchAsync<T>(Func<CancellationToken, T> work, CancellationToken ct) => Task.FromResult(work(ct));

        public Task DispatchAsync(Action<CancellationToken> work, CancellationToken ct)
        {
            work(ct);
            return Task.CompletedTask;
        }

        public Task<T> DispatchAsync<T>(Func<CancellationToken, Task<T>> work, CancellationToken ct) => work(ct);
    }
}
