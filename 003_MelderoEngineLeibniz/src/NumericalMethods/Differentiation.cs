/*
 * Numerical derivatives of a real function at a point, using central finite differences refined by
 * Richardson extrapolation. Each order starts from a step derived from machine epsilon, scaled by
 * max(1, |x|). The step is halved on every tableau row, and the rows are combined so the leading
 * even-power error terms cancel. tableau[0] ends up holding the most refined estimate. The
 * cancellation token is checked after every call to f, so a cancelled request stops between
 * evaluations.
 */
namespace Meldero.Engine.Leibniz.NumericalMethods;

internal static class Differentiation
{
    private const int TableauRows = 6;
    private const double MachineEpsilon = 2.220446049250313e-16;

    /// <summary>
    /// The cube root of epsilon (about 6e-6) balances the h² truncation error of a central
    /// difference against its rounding error, which grows like eps/h. Scaling by |x| keeps the step
    /// relative for large x.
    /// </summary>
    internal static double DefaultStep(double x)
        => Math.Cbrt(MachineEpsilon) * Math.Max(1.0, Math.Abs(x));

    public static double Diff(Func<double, double> f, double x, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(f);
        double h0 = DefaultStep(x);
        return RichardsonFirst(f, x, h0, ct);
    }

    /// <summary>
    /// Row i stores D(h0/2^i) in tableau[i], then sweeps left, replacing tableau[j] with (4^k·finer
    /// − coarser)/(4^k − 1) to remove one more power of h². Trace: after row 1, tableau[0] =
    /// (4·D(h/2) − D(h))/3; after row 2, that value is combined with the next level using 16 and
    /// 15.
    /// </summary>
    private static double RichardsonFirst(Func<double, double> f, double x, double h0, CancellationToken ct)
    {
        Span<double> tableau = stackalloc double[TableauRows];
        double h = h0;
        for (int i = 0; i < TableauRows; i++)
        {
            tableau[i] = CentralFirst(f, x, h, ct);
            double pow = 4.0;
            for (int j = i - 1; j >= 0; j--)
            {
                tableau[j] = (pow * tableau[j + 1] - tableau[j]) / (pow - 1.0);
                pow *= 4.0;
            }
            h *= 0.5;
        }
        return tableau[0];
    }

    /// <summary>
    /// A single central difference with the caller's step and no extrapolation.
    /// </summary>
    public static double DiffCentral(Func<double, double> f, double x, double h, CancellationToken ct)
        => CentralFirst(f, x, h, ct);

    private static double CentralFirst(Func<double, double> f, double x, double h, CancellationToken ct)
    {
        double pos = f(x + h); ct.ThrowIfCancellationRequested();
        double neg = f(x - h); ct.ThrowIfCancellationRequested();
        return (pos - neg) / (2.0 * h);
    }

    public static double Diff2(Func<double, double> f, double x, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(f);
        // The fourth root of epsilon (about 1.2e-4) suits the second difference, whose rounding
        // error grows like eps/h².
        double h0 = Math.Pow(MachineEpsilon, 0.25) * Math.Max(1.0, Math.Abs(x));
        Span<double> tableau = stackalloc double[TableauRows];
        double h = h0;
        for (int i = 0; i < TableauRows; i++)
        {
            tableau[i] = CentralSecond(f, x, h, ct);
            double pow = 4.0;
            for (int j = i - 1; j >= 0; j--)
            {
                tableau[j] = (pow * tableau[j + 1] - tableau[j]) / (pow - 1.0);
                pow *= 4.0;
            }
            h *= 0.5;
        }
        return tableau[0];
    }

    private static double CentralSecond(Func<double, double> f, double x, double h, CancellationToken ct)
    {
        double pos = f(x + h); ct.ThrowIfCancellationRequested();
        double mid = f(x); ct.ThrowIfCancellationRequested();
        double neg = f(x - h); ct.ThrowIfCancellationRequested();
        return (pos - 2.0 * mid + neg) / (h * h);
    }

    public static double DiffN(Func<double, double> f, double x, int n, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(f);
        if (n == 1) return Diff(f, x, ct);
        if (n == 2) return Diff2(f, x, ct);

        // Orders from 3 upward use three rows, and each row costs n + 1 calls to f.
        int rows = n >= 3 ? 3 : 6;
        // The base step eps^(1/(n+2)) is multiplied by 2^(rows−1), so after rows−1 halvings the
        // finest step equals the base; with three rows, the first step is four times larger.
        double h0 = Math.Pow(MachineEpsilon, 1.0 / (n + 2)) * Math.Max(1.0, Math.Abs(x))
                    * Math.Pow(2.0, rows - 1);

        double[] binom = Binomial(n);
        Span<double> tableau = stackalloc double[rows];
        double h = h0;
        for (int i = 0; i < rows; i++)
        {
            tableau[i] = CentralNth(f, x, h, n, binom, ct);
            double pow = 4.0;
            for (int j = i - 1; j >= 0; j--)
            {
                tableau[j] = (pow * tableau[j + 1] - tableau[j]) / (pow - 1.0);
                pow *= 4.0;
            }
            h *= 0.5;
        }
        return tableau[0];
    }

    private static double CentralNth(Func<double, double> f, double x, double h, int n,
                                      double[] binom, CancellationToken ct)
    {
        double sum = 0.0;
        // Nodes sit symmetrically at x + (n/2 − k)·h, with alternating binomial weights; for n = 3
        // these are x ± 1.5h and x ± 0.5h, with weights 1, −3, 3, −1.
        double halfOffset = n / 2.0;
        for (int k = 0; k <= n; k++)
        {
            double sign = (k % 2 == 0) ? 1.0 : -1.0;
            double node = x + (halfOffset - k) * h;
            sum += sign * binom[k] * f(node);
            ct.ThrowIfCancellationRequested();
        }
        return sum / Math.Pow(h, n);
    }

    private static double[] Binomial(int n)
    {
        var row = new double[n + 1];
        row[0] = 1.0;
        // Builds a row of Pascal's triangle in place, working right to left so that row[j − 1]
        // still holds the previous row's value; n = 3 gives {1, 3, 3, 1}.
        for (int i = 1; i <= n; i++)
            for (int j = i; j >= 1; j--)
                row[j] += row[j - 1];
        return row;
    }
}
