/*
 * Integrates a system y' = f(t, y) from t0 to tf, in either direction, with an adaptive
 * Dormand-Prince step and records every accepted (t, y) state in order. Each pass builds seven
 * stages from the C and A tables. It then forms a fifth-order solution with B5 and a fourth-order
 * one with B4. Their tolerance-scaled RMS difference decides whether the step is kept and how h is
 * rescaled. The step count includes rejected attempts. Cancellation is checked after every call to
 * f.
 */
namespace Meldero.Engine.Leibniz.NumericalMethods;

/// <summary>Adaptive Dormand-Prince RK5(4) step loop. Returns <c>Success = false</c> on step-budget exhaustion or step-size underflow.</summary>
internal static class Ode
{
    /// <summary>
    /// The growth factor applied to h after each attempt is clamped to [MinShrink, MaxGrowth].
    /// </summary>
    private const double MinShrink = 0.2;
    private const double MaxGrowth = 5.0;

    /// <summary>
    /// Stage i is evaluated at time t + C[i] * h.
    /// </summary>
    private static readonly double[] C = { 0.0, 0.2, 0.3, 0.8, 8.0 / 9.0, 1.0, 1.0 };

    /// <summary>
    /// Row i holds the weights of stages 0..i-1 used to build the input state of stage i. Row 0 is
    /// empty because stage 0 is evaluated at (t, y) itself.
    /// </summary>
    private static readonly double[][] A =
    {
        Array.Empty<double>(),
        new[] { 0.2 },
        new[] { 0.075, 0.225 },
        new[] { 44.0 / 45.0, -56.0 / 15.0, 32.0 / 9.0 },
        new[] { 19372.0 / 6561.0, -25360.0 / 2187.0, 64448.0 / 6561.0, -212.0 / 729.0 },
        new[] { 9017.0 / 3168.0, -355.0 / 33.0, 46732.0 / 5247.0, 49.0 / 176.0, -5103.0 / 18656.0 },
        new[] { 35.0 / 384.0, 0.0, 500.0 / 1113.0, 125.0 / 192.0, -2187.0 / 6784.0, 11.0 / 84.0 },
    };

    private static readonly double[] B5 = { 35.0 / 384.0, 0.0, 500.0 / 1113.0, 125.0 / 192.0, -2187.0 / 6784.0, 11.0 / 84.0, 0.0 };
    /// <summary>
    /// B4 is used only for the error estimate. The state is always advanced with B5.
    /// </summary>
    private static readonly double[] B4 = { 5179.0 / 57600.0, 0.0, 7571.0 / 16695.0, 393.0 / 640.0, -92097.0 / 339200.0, 187.0 / 2100.0, 1.0 / 40.0 };

    public static OdeResult SolveRk45(
        Func<double, double[], double[]> f,
        double t0,
        double tf,
        double[] y0,
        double rtol,
        double atol,
        int maxSteps,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(f);
        ArgumentNullException.ThrowIfNull(y0);

        var n = y0.Length;
        var span = tf - t0;
        // When tf equals t0, dir is 0, so the loop never runs and the result is a success holding
        // only the start point.
        var dir = Math.Sign(span);
        var tMinStep = 1e-15 * Math.Abs(span);

        var times = new List<OdeSolutionPoint>(64);

        var y = (double[])y0.Clone();
        var t = t0;
        times.Add(new OdeSolutionPoint(t, (double[])y.Clone()));

        // The first trial step is one thousandth of the span, in the direction of travel; for
        // example t0 = 0 and tf = 10 gives h = 0.01.
        var h = dir * Math.Max(Math.Abs(span) * 1e-3, tMinStep > 0 ? tMinStep : 1e-6);
        var stepsTaken = 0;

        var k = new double[7][];

        while ((dir > 0 && t < tf) || (dir < 0 && t > tf))
        {
            // maxSteps limits attempts, so rejected steps also use up the budget.
            if (stepsTaken >= maxSteps)
            {
                return new OdeResult(false, times, stepsTaken);
            }

            // The step is clipped so that the last accepted point lands exactly on tf.
            if ((dir > 0 && t + h > tf) || (dir < 0 && t + h < tf))
            {
                h = tf - t;
            }

            if (Math.Abs(h) < tMinStep && tMinStep > 0)
            {
                return new OdeResult(false, times, stepsTaken);
            }

            k[0] = f(t, y);
            ct.ThrowIfCancellationRequested();

            for (var i = 1; i < 7; i++)
            {
                var yi = new double[n];
                for (var j = 0; j < n; j++)
                {
                    // Stage input is y + h * sum over m < i of A[i][m] * k[m].
                    var acc = y[j];
                    for (var m = 0; m < i; m++)
                    {
                        acc += h * A[i][m] * k[m][j];
                    }

                    yi[j] = acc;
                }

                k[i] = f(t + (C[i] * h), yi);
                ct.ThrowIfCancellationRequested();
            }

            var yNew = new double[n];
            var errNorm = 0.0;
            for (var j = 0; j < n; j++)
            {
                var sum5 = 0.0;
                var sum4 = 0.0;
                for (var i = 0; i < 7; i++)
                {
                    sum5 += B5[i] * k[i][j];
                    sum4 += B4[i] * k[i][j];
                }

                yNew[j] = y[j] + (h * sum5);

                // The gap between the fifth- and fourth-order increments is the local error
                // estimate for this component.
                var diff = h * (sum5 - sum4);
                // Mixed tolerance. For example atol = 1e-6, rtol = 1e-3 and |y| = 2 give scale =
                // 0.002001.
                var scale = atol + (rtol * Math.Max(Math.Abs(y[j]), Math.Abs(yNew[j])));
                var err = diff / scale;
                errNorm += err * err;
            }

            errNorm = Math.Sqrt(errNorm / n);
            stepsTaken++;

            // A step is also kept when h is already at the minimum size, because shrinking further
            // would trip the underflow check.
            if (errNorm <= 1.0 || Math.Abs(h) <= tMinStep)
            {
                t += h;
                y = yNew;
                times.Add(new OdeSolutionPoint(t, (double[])y.Clone()));
            }

            // The factor is 0.9 * err^(-1/5). For example err = 32 gives 0.45, and err = 0.5 gives
            // about 1.03. Zero error jumps straight to MaxGrowth. The factor is applied after
            // rejected steps as well as accepted ones.
            var factor = errNorm == 0.0 ? MaxGrowth : 0.9 * Math.Pow(errNorm, -0.2);
            factor = Math.Clamp(factor, MinShrink, MaxGrowth);
            h *= factor;
        }

        return new OdeResult(true, times, stepsTaken);
    }
}
