using System.Numerics;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Leibniz.NumericalMethods;

/// <summary>
/// 1-D quadrature (numerical integration).
/// Two methods: Gauss–Kronrod 7-15 (adaptive — bisects the worst panel until the global error ≤
/// <c>max(atol, rtol·|I|)</c>) and Tanh–Sinh (substitutes <c>u = tanh(π/2·sinh t)</c> — refines the
/// step until consecutive estimates agree). Both honour the cancellation token and return a
/// <see cref="QuadratureResult"/>; an unmet tolerance yields a non-converged result with the achieved error.
/// </summary>
internal static class Quadrature
{
    /// <summary>
    /// Upper bound on bisections; each one adds a panel, so the panel list never grows past
    /// MaxSubdivisions + 1 entries and each bisection costs 30 function evaluations.
    /// </summary>
    private const int MaxSubdivisions = 10_000;

    /// <summary>
    /// Any method value other than TanhSinh falls through to adaptive Gauss–Kronrod.
    /// </summary>
    public static QuadratureResult Integrate(Func<double, double> f, double a, double b, QuadratureMethod method, double rtol, double atol, CancellationToken ct)
        => method == QuadratureMethod.TanhSinh
            ? TanhSinh(f, a, b, rtol, atol, ct)
            : GaussKronrodAdaptive(f, a, b, rtol, atol, ct);

    // --- Gauss–Kronrod 7-15 ---------------------------------------------------

    /// <summary>The 7-15 Gauss–Kronrod node/weight table on [-1, 1], non-negative part
    /// (the rule is symmetric) — index 0 is the centre, indices 1..7 the remaining Kronrod nodes in increasing order,
    /// and the Gauss nodes are the centre and the even-indexed Kronrod nodes (2, 4, 6).</summary>
    private static readonly double[] KronrodNodes =
    [
        0.0,
        0.20778495500789848,
        0.4058451513773972,
        0.5860872354676911,
        0.7415311855993945,
        0.8648644233597691,
        0.9491079123427585,
        0.9914553711208134
    ];

    /// <summary>
    /// Kronrod weights aligned index-for-index with KronrodNodes; index 0 weights the centre once,
    /// later indices weight the symmetric pair f(c−x)+f(c+x).
    /// </summary>
    private static readonly double[] KronrodWeights =
    [
        0.20948214108472782,
        0.20443294007529889,
        0.19035057806478542,
        0.1690047266392679,
        0.14065325971552592,
        0.10479001032225019,
        0.06309209262997856,
        0.022935322010529224
    ];

    /// <summary>Gauss weight for each Kronrod-table index, or <c>0</c> when that node is a Kronrod-only
    /// extension. Position 0 is the origin (both rules use it), positions 2, 4, 6 carry the Gauss nodes,
    /// and the odd positions are the Kronrod extensions.</summary>
    private static readonly double[] GaussWeightByKronrodIndex =
    [
        0.4179591836734694,    // index 0 — origin
        0.0,                   // 0.207784955007898474 — Kronrod-only extension
        0.3818300505051189,    // 0.405845151377397141 — GAUSS-1
        0.0,                   // 0.586087235467691130 — Kronrod-only extension
        0.27970539148927664,   // 0.741531185599394439 — GAUSS-2
        0.0,                   // 0.864864423359769073 — Kronrod-only extension
        0.1294849661688697,    // 0.949107912342758525 — GAUSS-3
        0.0                    // 0.991455371120812564 — Kronrod-only extension
    ];

    private static QuadratureResult GaussKronrodAdaptive(Func<double, double> f, double a, double b, double rtol, double atol, CancellationToken ct)
    {
        // The first panel covers the whole interval, so a smooth integrand can converge with only
        // 15 evaluations.
        var (integral, error) = GaussKronrodPanel(f, a, b, ct);
        var panels = new List<Panel> { new(a, b, integral, error) };
        var total = integral;
        var totalError = error;

        // Each pass either returns converged or bisects one panel; after MaxSubdivisions passes
        // the best estimate so far is returned as non-converged.
        for (var iter = 0; iter < MaxSubdivisions; iter++)
        {
            // Target is recomputed from the current total each pass, so the relative part tracks
            // the refined estimate; with atol = 0 and a zero integral only an exact zero error
            // converges.
            var target = Math.Max(atol, rtol * Math.Abs(total));
            if (totalError <= target) return new QuadratureResult(true, total, totalError);

            // bisect the panel with the largest error
            var worst = 0;
            // Linear scan for the worst panel; ties keep the earliest index.
            for (var i = 1; i < panels.Count; i++)
                if (panels[i].Error > panels[worst].Error) worst = i;
            var w = panels[worst];
            var mid = 0.5 * (w.A + w.B);
            var (li, le) = GaussKronrodPanel(f, w.A, mid, ct);
            var (ri, re) = GaussKronrodPanel(f, mid, w.B, ct);
            // Update totals by difference instead of re-summing every panel, keeping each
            // bisection O(1) apart from the scan; rounding drift can build up over many
            // bisections.
            total += (li + ri) - w.Integral;
            totalError += (le + re) - w.Error;
            // The left half replaces the worst panel in place and the right half is appended, so
            // list order does not follow x.
            panels[worst] = new Panel(w.A, mid, li, le);
            panels.Add(new Panel(mid, w.B, ri, re));
        }
        return new QuadratureResult(false, total, totalError);
    }

    private static (double Integral, double Error) GaussKronrodPanel(Func<double, double> f, double lo, double hi, CancellationToken ct)
    {
        // With hi < lo the half-width is negative and the result flips sign, which matches ∫_a^b =
        // −∫_b^a.
        var centre = 0.5 * (lo + hi);
        var halfWidth = 0.5 * (hi - lo);
        var fc = f(centre);
        ct.ThrowIfCancellationRequested();
        // The centre appears once in both rules, so it is weighted separately from the symmetric
        // pairs.
        var kronrod = KronrodWeights[0] * fc;
        var gauss = GaussWeightByKronrodIndex[0] * fc;
        for (var g = 1; g < KronrodNodes.Length; g++)
        {
            var offset = halfWidth * KronrodNodes[g];
            var pair = f(centre - offset) + f(centre + offset);
            ct.ThrowIfCancellationRequested();
            kronrod += KronrodWeights[g] * pair;
            // Odd indices carry a Gauss weight of 0, so the Gauss sum uses only the centre and
            // nodes 2, 4, 6, giving the embedded 7-point rule.
            gauss += GaussWeightByKronrodIndex[g] * pair;
        }
        var integral = kronrod * halfWidth;
        // The Kronrod–Gauss difference is the usual error estimate; scaling by the half-width maps
        // it from [-1, 1] to [lo, hi].
        var error = Math.Abs((kronrod - gauss) * halfWidth);
        return (integral, error);
    }

    // --- Tanh–Sinh (double-exponential) ----------------------------------------

    /// <summary>∫_a^b f = m·∫_{-1}^{1} f(c + m·u) du, then u = tanh(π/2·sinh t) (the classic double-exponential
    /// substitution): ∫ f ≈ m·h·((π/2)·f(c) + Σ_{k≥1} w_k (f(c + m·u_k) + f(c − m·u_k))) with u_k = tanh(π/2·sinh(k·h)),
    /// w_k = (π/2)·cosh(k·h)/cosh²(π/2·sinh(k·h)). The term count is truncated at |k·h| ≲ 3.5. The loop refines
    /// <c>h</c> (halving, 2⁻¹…2⁻¹³) until two consecutive estimates agree to <c>max(atol, rtol·|I|)</c>.</summary>
    private static QuadratureResult TanhSinh(Func<double, double> f, double a, double b, double rtol, double atol, CancellationToken ct)
    {
        var centre = 0.5 * (a + b);
        var halfWidth = 0.5 * (b - a);
        // NaN marks "no previous estimate yet", so level 0 cannot pass the convergence test.
        var prev = double.NaN;
        var lastGap = double.NaN;
        var h = 0.5;
        const double tMax = 3.5;
        double estimate = double.NaN;
        // Levels 0..12 use h = 2⁻¹ … 2⁻¹³, halving each time.
        for (var level = 0; level <= 12; level++)
        {
            double sum;
            if (level == 0)
            {
                // Level 0 uses only the centre term, a coarse seed to compare level 1 against.
                sum = Math.PI / 2.0 * f(centre);
                ct.ThrowIfCancellationRequested();
            }
            else
            {
                sum = TanhSinhSum(f, centre, halfWidth, h, tMax, ct);
            }
            // Each level recomputes the full sum at the new h rather than reusing the previous
            // level's nodes.
            estimate = sum * h * halfWidth;
            if (level > 0 && !double.IsNaN(prev))
            {
                var target = Math.Max(atol, rtol * Math.Abs(estimate));
                lastGap = Math.Abs(estimate - prev);
                if (Math.Abs(estimate - prev) <= target) return new QuadratureResult(true, estimate, Math.Abs(estimate - prev));
            }
            prev = estimate;
            h *= 0.5;
        }
        // Non-converged result: error is the gap between the last two levels, or NaN if no
        // comparison was made.
        return new QuadratureResult(false, estimate, lastGap);
    }

    private static double TanhSinhSum(Func<double, double> f, double centre, double halfWidth, double h, double tMax, CancellationToken ct)
    {
        var sum = Math.PI / 2.0 * f(centre);
        ct.ThrowIfCancellationRequested();
        // Example: h = 0.5 gives kMax = 7; h = 2⁻¹³ gives kMax = 28672 pairs.
        var kMax = (int)Math.Ceiling(tMax / h);
        for (var k = 1; k <= kMax; k++)
        {
            var kh = k * h;
            var sinhPart = Math.Sinh(kh);
            var coshPart = Math.Cosh(kh);
            var x = Math.PI / 2.0 * sinhPart; // argument of tanh for u_k = tanh(x)
            var u = Math.Tanh(x);
            // Computed as cosh of the tanh argument so the weight matches w_k =
            // (π/2)cosh(kh)/cosh²(π/2·sinh kh).
            var coshU = Math.Cosh(x);
            var weight = Math.PI / 2.0 * coshPart / (coshU * coshU);
            var t = halfWidth * u;
            var hi = centre + t;
            var lo = centre - t;
            var term = weight * (f(hi) + f(lo));
            ct.ThrowIfCancellationRequested();
            // A non-finite pair is dropped entirely, so the estimate can be biased near endpoint
            // singularities without any signal to the caller.
            if (double.IsNaN(term) || double.IsInfinity(term)) continue; // skip singular samples (best-effort)
            sum += term;
        }
        return sum;
    }

    /// <summary>
    /// One subinterval [A, B] with its Kronrod integral and error estimate.
    /// </summary>
    private readonly record struct Panel(double A, double B, double Integral, double Error);
}
