/*
 * Implements vector algebra over Bag values: dot product, 3D and 2D cross products, Euclidean
 * norm, unit vector, angle between two vectors, projection, and the scalar and vector triple
 * products. Each public method first validates its arguments, either inline or through
 * TryVectors/TryThreeVectors, and returns a failed EngineResult carrying a dimension or domain
 * error before any arithmetic runs. Dot, cross, projection and the triple products compute in
 * decimal after converting elements with NumericValues.TryToDecimal. Norm, unit and angle compute
 * in double. Angles are converted from radians through AngleModeSettings.FromRadians using the
 * caller's options.
 */
namespace Meldero.Engine.Leibniz.Numeric;

/// <summary>
/// 2.26.C — vector algebra on the §8 Bag primitive. A vector is a <c>Bag</c> of coefficients,
/// the engine's existing normal form rather than a new one.
///
/// <para>
/// Every function here refuses a vector whose elements are not numeric, and refuses a mismatched
/// or wrong length with a dimension error.
/// </para>
///
/// <para>
/// Scalar multiplication is <c>*</c> and needs no head: the P-Normal-Form <c>BagStructuralOperator</c>
/// broadcasts a scalar across a vector.
/// </para>
/// </summary>
internal static class Vectors
{
    public const string Category = "vector";

    public static EngineResult<Value> Dot(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        if (!TryVectors(args[0], args[1], "dot", out var u, out var v, out var err))
        {
            return EngineResult<Value>.Fail(err!);
        }

        // Starting at 0m means two empty bags of equal length give Decimal 0 rather than an error.
        decimal sum = 0m;
        for (int i = 0; i < u.Count; i++)
        {
            // Conversion is checked per pair inside the loop, so the first non-convertible element
            // aborts with a domain error and no partial sum escapes. Example: [1,2]·[3,4]
            // accumulates 3 then 8, giving 11.
            if (!NumericValues.TryToDecimal(u[i], out var a) || !NumericValues.TryToDecimal(v[i], out var b))
            {
                return EngineResult<Value>.Fail(NumericErrors.Domain("dot", "non-Decimal element"));
            }

            sum += a * b;
        }

        return EngineResult<Value>.Ok(Value.Decimal(sum));
    }

    /// <summary>
    /// 3D cross product. The rejection of a wrong-length input is loud, not silent wrong:
    /// <c>cross</c> admits exactly 3-vectors and carries <b>no 2D arm</b>, so two 2-vectors
    /// reaching it mean the caller meant <c>cross_2d</c> — and the message says so (S6).
    /// </summary>
    public static EngineResult<Value> Cross(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        // The Kind check must come before AsBag, so a scalar argument becomes a dimension error
        // instead of reaching the bag accessor.
        if (args[0].Kind != ValueKind.Bag || args[1].Kind != ValueKind.Bag)
        {
            return EngineResult<Value>.Fail(NumericErrors.Dimension("cross requires two vectors"));
        }

        var u = args[0].AsBag;
        var v = args[1].AsBag;
        if (u.Count != 3 || v.Count != 3)
        {
            // The hint is added only when both inputs have length 2. Lengths 2 and 3 get the plain
            // message; two 2-vectors get "cross requires 3-vectors, got 2 and 2 (use cross_2d for
            // 2-vectors)".
            string hint = u.Count == 2 && v.Count == 2 ? " (use cross_2d for 2-vectors)" : string.Empty;
            return EngineResult<Value>.Fail(NumericErrors.Dimension($"cross requires 3-vectors, got {u.Count} and {v.Count}{hint}"));
        }

        if (!AsDecimals(u, out var a) || !AsDecimals(v, out var b))
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("cross", "non-Decimal element"));
        }

        // Standard component formula. Example: (1,0,0)×(0,1,0) gives (0·0−0·1, 0·0−1·0, 1·1−0·0) =
        // (0,0,1).
        return EngineResult<Value>.Ok(Value.Bag(new List<Value>(3)
        {
            Value.Decimal(a[1] * b[2] - a[2] * b[1]),
            Value.Decimal(a[2] * b[0] - a[0] * b[2]),
            Value.Decimal(a[0] * b[1] - a[1] * b[0]),
        }));
    }

    /// <summary>The scalar 2D cross product, <c>u0*v1 − u1*v0</c>.</summary>
    public static EngineResult<Value> Cross2d(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        if (args[0].Kind != ValueKind.Bag || args[1].Kind != ValueKind.Bag)
        {
            return EngineResult<Value>.Fail(NumericErrors.Dimension("cross_2d requires two vectors"));
        }

        var u = args[0].AsBag;
        var v = args[1].AsBag;
        if (u.Count != 2 || v.Count != 2)
        {
            return EngineResult<Value>.Fail(NumericErrors.Dimension($"cross_2d requires 2-vectors, got {u.Count} and {v.Count}"));
        }

        if (!AsDecimals(u, out var a) || !AsDecimals(v, out var b))
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("cross_2d", "non-Decimal element"));
        }

        // Example: (1,2) and (3,4) give 1·4 − 2·3 = −2.
        return EngineResult<Value>.Ok(Value.Decimal(a[0] * b[1] - a[1] * b[0]));
    }

    /// <summary>The Euclidean norm — the square root of the sum of squares over the vector.</summary>
    public static EngineResult<Value> Magnitude(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        if (args[0].Kind != ValueKind.Bag)
        {
            return EngineResult<Value>.Fail(NumericErrors.Dimension("norm requires a vector"));
        }

        // TrySumOfSquares rejects a non-real element before any conversion. An empty bag sums to
        // 0, so its norm is the square root of 0.
        if (!TrySumOfSquares(args[0].AsBag, "norm", out double sumSq, out var err))
        {
            return EngineResult<Value>.Fail(err!);
        }

        // Example: [3,4] gives 9 + 16 = 25, and the square root of 25 is 5.
        return NumericValues.FromDouble(Math.Sqrt(sumSq), "norm");
    }

    /// <summary>
    /// Norm and divide components by it. Refuses on a zero norm — there is no unit vector of zero.
    /// </summary>
    public static EngineResult<Value> Unit(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        if (args[0].Kind != ValueKind.Bag)
        {
            return EngineResult<Value>.Fail(NumericErrors.Dimension("unit requires a vector"));
        }

        var v = args[0].AsBag;
        if (!TrySumOfSquares(v, "unit", out double sumSq, out var err))
        {
            return EngineResult<Value>.Fail(err!);
        }

        double norm = Math.Sqrt(sumSq);
        // The exact comparison is reached only when every component squares to zero, which
        // includes the empty bag.
        if (norm == 0d)
        {
            return EngineResult<Value>.Fail(NumericErrors.DivisionByZero("unit of the zero vector"));
        }

        var outBag = new List<Value>(v.Count);
        foreach (var c in v)
        {
            // Each component goes through double, is divided by the norm, and is cast back to
            // decimal. Example: [3,4] with norm 5 becomes [0.6, 0.8].
            outBag.Add(Value.Decimal((decimal)(NumericValues.ToDouble(c) / norm)));
        }

        return EngineResult<Value>.Ok(Value.Bag(outBag));
    }

    /// <summary>
    /// The angle between two vectors, through the angle unit converter. Refuses on a zero vector,
    /// which has no direction.
    /// </summary>
    public static EngineResult<Value> AngleBetween(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        if (!TryVectors(args[0], args[1], "angle_between", out var u, out var v, out var err))
        {
            return EngineResult<Value>.Fail(err!);
        }

        // A single pass accumulates the dot product and both squared lengths together.
        double dot = 0d, n = 0d, m = 0d;
        for (int i = 0; i < u.Count; i++)
        {
            double a = NumericValues.ToDouble(u[i]);
            double b = NumericValues.ToDouble(v[i]);
            dot += a * b;
            n += a * a;
            m += b * b;
        }

        // Equal-length empty bags also land here, because both squared lengths stay 0.
        if (n == 0d || m == 0d)
        {
            return EngineResult<Value>.Fail(NumericErrors.DivisionByZero("angle_between of a zero vector"));
        }

        // The clamp keeps rounding from pushing the cosine slightly past ±1, where Math.Acos would
        // return NaN. Example: [1,0] and [0,1] have dot 0, so acos(0) = π/2 before the angle-mode
        // conversion.
        double radians = Math.Acos(Math.Clamp(dot / Math.Sqrt(n * m), -1d, 1d));
        return NumericValues.FromDouble(
            AngleModeSettings.FromRadians(radians, options.AngleMode), "angle_between");
    }

    /// <summary>
    /// Projects the second vector onto the first: factor = (u·v)/(u·u), and the result is factor ×
    /// u. Example: u=[1,0], v=[3,4] gives dot 3, denom 1, factor 3, result [3,0].
    /// </summary>
    public static EngineResult<Value> Project(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        if (!TryVectors(args[0], args[1], "project", out var u, out var v, out var err))
        {
            return EngineResult<Value>.Fail(err!);
        }

        decimal dot = 0m, denom = 0m;
        for (int i = 0; i < u.Count; i++)
        {
            if (!NumericValues.TryToDecimal(u[i], out var a) || !NumericValues.TryToDecimal(v[i], out var b))
            {
                return EngineResult<Value>.Fail(NumericErrors.Domain("project", "non-Decimal element"));
            }

            dot += a * b;
            denom += a * a;
        }

        // denom is u·u, so this refuses when every element of u is zero or u is empty.
        if (denom == 0m)
        {
            return EngineResult<Value>.Fail(NumericErrors.DivisionByZero("project onto the zero vector"));
        }

        decimal factor = dot / denom;
        var outBag = new List<Value>(u.Count);
        foreach (var c in u)
        {
            // The return value can be ignored here because the loop above has already converted
            // every element of u successfully.
            NumericValues.TryToDecimal(c, out var a);
            outBag.Add(Value.Decimal(a * factor));
        }

        return EngineResult<Value>.Ok(Value.Bag(outBag));
    }

    public static EngineResult<Value> TripleScalar(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        if (!TryThreeVectors(args, "triple_scalar", out var a, out var b, out var c, out var err))
        {
            return EngineResult<Value>.Fail(err!);
        }

        // cx, cy and cz form b×c, and dotting with a gives the determinant of the three rows.
        // Example: a=(1,0,0), b=(0,1,0), c=(0,0,1) gives b×c=(1,0,0) and a result of 1.
        decimal cx = b[1] * c[2] - b[2] * c[1];
        decimal cy = b[2] * c[0] - b[0] * c[2];
        decimal cz = b[0] * c[1] - b[1] * c[0];

        return EngineResult<Value>.Ok(Value.Decimal(a[0] * cx + a[1] * cy + a[2] * cz));
    }

    public static EngineResult<Value> TripleVector(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        if (!TryThreeVectors(args, "triple_vector", out var a, out var b, out var c, out var err))
        {
            return EngineResult<Value>.Fail(err!);
        }

        // a×(b×c) is computed as two applications of the same cross formula used by Cross.
        var bc = new decimal[]
        {
            b[1] * c[2] - b[2] * c[1],
            b[2] * c[0] - b[0] * c[2],
            b[0] * c[1] - b[1] * c[0],
        };

        return EngineResult<Value>.Ok(Value.Bag(new List<Value>(3)
        {
            Value.Decimal(a[1] * bc[2] - a[2] * bc[1]),
            Value.Decimal(a[2] * bc[0] - a[0] * bc[2]),
            Value.Decimal(a[0] * bc[1] - a[1] * bc[0]),
        }));
    }

    // ---------------------------------------------------------------- helpers

    private static bool TryVectors(Value uArg, Value vArg, string fn,
        out IReadOnlyList<Value> u, out IReadOnlyList<Value> v, out EngineError? err)
    {
        // Out parameters must be assigned on every return path, so both start as empty arrays
        // before any early failure.
        u = v = Array.Empty<Value>();
        if (uArg.Kind != ValueKind.Bag || vArg.Kind != ValueKind.Bag)
        {
            err = NumericErrors.Dimension($"{fn} requires two vectors");
            return false;
        }

        u = uArg.AsBag;
        v = vArg.AsBag;
        if (u.Count != v.Count)
        {
            err = NumericErrors.Dimension($"{fn}: lengths {u.Count} and {v.Count} differ");
            return false;
        }

        err = null;
        return true;
    }

    private static bool TryThreeVectors(
        IReadOnlyList<Value> args,
        string fn,
        out decimal[] a,
        out decimal[] b,
        out decimal[] c,
        out EngineError? err)
    {
        // Every argument's Kind is checked before any AsBag call. The lengths are checked next,
        // and conversion happens only after both pass.
        a = b = c = Array.Empty<decimal>();
        foreach (var arg in args)
        {
            if (arg.Kind != ValueKind.Bag)
            {
                err = NumericErrors.Dimension($"{fn} requires three 3-vectors");
                return false;
            }
        }

        var u = args[0].AsBag;
        var v = args[1].AsBag;
        var w = args[2].AsBag;
        if (u.Count != 3 || v.Count != 3 || w.Count != 3)
        {
            err = NumericErrors.Dimension($"{fn} requires 3-vectors, got {u.Count}, {v.Count}, {w.Count}");
            return false;
        }

        // The || chain short-circuits, so later outs stay as assigned by their own AsDecimals or
        // by the empty-array default above. Callers read them only when this returns true.
        if (!AsDecimals(u, out a) || !AsDecimals(v, out b) || !AsDecimals(w, out c))
        {
            err = NumericErrors.Domain(fn, "non-Decimal element");
            return false;
        }

        err = null;
        return true;
    }

    /// <summary>
    /// Σcᵢ² in double. Returns <c>false</c> on a non-numeric element rather than converting it,
    /// so the guard is explicit rather than inferred from the conversion.
    /// </summary>
    private static bool TrySumOfSquares(IReadOnlyList<Value> v, string fn, out double sumSq, out EngineError? err)
    {
        sumSq = 0d;
        foreach (var c in v)
        {
            if (!NumericValues.IsRealScalar(c))
            {
                err = NumericErrors.Domain(fn, "non-numeric element");
                return false;
            }

            double x = NumericValues.ToDouble(c);
            sumSq += x * x;
        }

        err = null;
        return true;
    }

    /// <summary>
    /// Fills result in order and stops at the first element that fails to convert, leaving later
    /// slots at zero. Callers discard the array whenever this returns false.
    /// </summary>
    private static bool AsDecimals(IReadOnlyList<Value> v, out decimal[] result)
    {
        result = new decimal[v.Count];
        for (int i = 0; i < v.Count; i++)
        {
            if (!NumericValues.TryToDecimal(v[i], out result[i]))
            {
                return false;
            }
        }

        return true;
    }
}
