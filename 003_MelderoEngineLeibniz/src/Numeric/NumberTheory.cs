/*
 * Implements the exact-integer verbs, which are permutations, combinations, gcd/lcm, floor modulo
 * and divmod, modular power, fraction simplifying, prime factorisation and recurring-decimal
 * expansion. Each public handler converts its arguments with NumericValues.TryToInteger, either
 * directly or through TryTwoInts/TryTwoNonNegInts. On bad input it returns a failed EngineResult
 * built from NumericErrors instead of throwing. PrimeFactor runs Factorise, which does trial
 * division and then hands the leftover to FactoriseLarge. FactoriseLarge alternates
 * IsProbablePrime and PollardRho, and every step adds to one SortedDictionary passed by reference.
 * RecurringDecimalDetect delegates to ExpandFraction's long division.
 */
namespace Meldero.Engine.Leibniz.Numeric;

using System.Numerics;

/// <summary>
/// Integer and number-theoretic verbs: permutations/combinations, gcd/lcm,
/// modular arithmetic, prime factorisation and recurring-decimal detection.
/// Exact <see cref="BigInteger"/> results, returned either as
/// <c>Value.BigInteger</c> or reduced via <see cref="NumericValues.FromBigInteger"/>.
/// </summary>
internal static class NumberTheory
{
    public const string Category = "numbertheory";

    /// <summary>
    /// Bound up to which <see cref="Factorise"/> uses trial division; any
    /// cofactor left above it is handed to Pollard-rho with a Miller-Rabin
    /// primality check.
    /// </summary>
    private const long TrialDivisionLimit = 1_000_000L;

    #region Public verb handlers

    /// <summary>
    /// Multiplies the r descending factors n, n-1, …, n-r+1, so n=5, r=2 gives 5·4 = 20, and r=0
    /// skips the loop and returns 1. The result stays a Value.BigInteger instead of being reduced
    /// through FromBigInteger.
    /// </summary>
    public static EngineResult<Value> Npr(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        if (!TryTwoNonNegInts(args, "nPr", out var n, out var r, out var err))
        {
            return EngineResult<Value>.Fail(err!);
        }

        // r > n is reported as a domain error instead of returning 0.
        if (r > n)
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("nPr", $"r {r} > n {n}"));
        }

        var result = BigInteger.One;
        for (var k = n; k > n - r; k--)
        {
            result *= k;
        }

        return EngineResult<Value>.Ok(Value.BigInteger(result));
    }

    /// <summary>
    /// Uses the multiplicative formula, where after step i the running value equals C(n-k+i, i).
    /// For n=5, r=3, k is 2, step 1 gives 1·4/1 = 4, and step 2 gives 4·5/2 = 10.
    /// </summary>
    public static EngineResult<Value> Ncr(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        if (!TryTwoNonNegInts(args, "nCr", out var n, out var r, out var err))
        {
            return EngineResult<Value>.Fail(err!);
        }

        if (r > n)
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("nCr", $"r {r} > n {n}"));
        }

        // Symmetry folds k > n-k down so the loop is the short side.
        var k = BigInteger.Min(r, n - r);
        var result = BigInteger.One;
        for (var i = BigInteger.One; i <= k; i++)
        {
            // Multiplying before dividing keeps the division exact, because the product is always
            // divisible by i. Dividing first would truncate.
            result = (result * (n - k + i)) / i;
        }

        return EngineResult<Value>.Ok(Value.BigInteger(result));
    }

    public static EngineResult<Value> Gcd(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        if (!TryTwoInts(args, "gcd", out var a, out var b, out var err))
        {
            return EngineResult<Value>.Fail(err!);
        }

        // BigInteger.GreatestCommonDivisor returns a non-negative value and gives 0 for gcd(0, 0).
        return EngineResult<Value>.Ok(NumericValues.FromBigInteger(BigInteger.GreatestCommonDivisor(a, b)));
    }

    public static EngineResult<Value> Lcm(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        if (!TryTwoInts(args, "lcm", out var a, out var b, out var err))
        {
            return EngineResult<Value>.Fail(err!);
        }

        // Handling zero here also avoids dividing by a gcd of 0 when both inputs are zero.
        if (a.IsZero || b.IsZero)
        {
            return EngineResult<Value>.Ok(Value.Decimal(0m));
        }

        var gcd = BigInteger.GreatestCommonDivisor(a, b);
        // Dividing a by the gcd before multiplying keeps the intermediate small, and Abs drops the
        // sign. For lcm(-4, 6) the gcd is 2, (-4/2)·6 = -12, and the result is 12.
        return EngineResult<Value>.Ok(NumericValues.FromBigInteger(BigInteger.Abs((a / gcd) * b)));
    }

    /// <summary>
    /// Python-style floor modulo: the result takes the divisor's sign
    /// (-5 mod 3 = 1, 5 mod -3 = -1), not raw BigInteger.Remainder
    /// (C#'s truncated -2).
    /// </summary>
    public static EngineResult<Value> Mod(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        if (!TryTwoInts(args, "mod", out var a, out var b, out var err))
        {
            return EngineResult<Value>.Fail(err!);
        }

        if (b.IsZero)
        {
            return EngineResult<Value>.Fail(NumericErrors.DivisionByZero("mod by 0"));
        }

        // C#'s % keeps the dividend's sign, so a nonzero remainder with the wrong sign is shifted
        // by b. Thus -5 % 3 = -2 becomes 1, and 5 % -3 = 2 becomes -1.
        var r = a % b;
        if (!r.IsZero && r.Sign != b.Sign)
        {
            r += b;
        }

        return EngineResult<Value>.Ok(NumericValues.FromBigInteger(r));
    }

    public static EngineResult<Value> ModExp(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        // Reads exactly three arguments, which are the base, the exponent and the modulus in that
        // order.
        if (!NumericValues.TryToInteger(args[0], out var baseVal)
            || !NumericValues.TryToInteger(args[1], out var exponent)
            || !NumericValues.TryToInteger(args[2], out var modulus))
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("mod_exp", "non-integer argument"));
        }

        // A negative modulus is rejected with the division-by-zero code as well, not only m = 0.
        if (modulus.Sign <= 0)
        {
            return EngineResult<Value>.Fail(NumericErrors.DivisionByZero("mod_exp with m <= 0"));
        }

        if (exponent.Sign < 0)
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("mod_exp", $"p {exponent} < 0"));
        }

        // The base is first normalised into [0, m), so a negative base such as -3 with m = 5
        // becomes ((-3 % 5) + 5) % 5 = 2 before ModPow.
        return EngineResult<Value>.Ok(NumericValues.FromBigInteger(BigInteger.ModPow(((baseVal % modulus) + modulus) % modulus, exponent, modulus)));
    }

    /// <summary>
    /// Python-style floor divmod: <c>(q, r)</c> with
    /// <c>a = q*b + r</c> and the remainder taking the divisor's sign —
    /// the same floor convention <see cref="Mod"/> uses, not C#'s truncated
    /// <see cref="BigInteger.DivRem(BigInteger, BigInteger, out BigInteger)"/>.
    /// </summary>
    public static EngineResult<Value> QuotRem(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        if (!TryTwoInts(args, "quotrem", out var a, out var b, out var err))
        {
            return EngineResult<Value>.Fail(err!);
        }

        if (b.IsZero)
        {
            return EngineResult<Value>.Fail(NumericErrors.DivisionByZero("quotrem by 0"));
        }

        // Adjusts the truncated result to floor semantics. For a=-7, b=2, DivRem gives q=-3 and
        // r=-1, which become r=1 and q=-4, and -4·2 + 1 = -7 still holds.
        var q = BigInteger.DivRem(a, b, out var r);
        if (!r.IsZero && r.Sign != b.Sign)
        {
            r += b;
            q -= BigInteger.One;
        }

        // Returns a two-element bag, with the quotient first and the remainder second.
        return EngineResult<Value>.Ok(Value.Bag([NumericValues.FromBigInteger(q), NumericValues.FromBigInteger(r)]));
    }

    public static EngineResult<Value> PrimeFactor(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        // Values below 2, including 0, 1 and negatives, are rejected before factorising.
        if (!NumericValues.TryToInteger(args[0], out var n) || n < 2)
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("primefactor", NumericValues.Describe(args[0])));
        }

        var factors = Factorise(n);
        var bag = new List<Value>(factors.Count);
        // Each entry becomes a [prime, exponent] pair in ascending prime order, so 360 yields
        // [[2,3],[3,2],[5,1]].
        foreach (var (prime, exponent) in factors)
        {
            bag.Add(Value.Bag([NumericValues.FromBigInteger(prime), Value.Decimal(exponent)]));
        }

        return EngineResult<Value>.Ok(Value.Bag(bag));
    }

    public static EngineResult<Value> ISimp(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        // Any non-rational value that converts to an integer is wrapped as a rational and returned
        // without using a second argument.
        if (args[0].Kind != ValueKind.Rational)
        {
            // Whole value: already simplified — returned as a rational.
            return NumericValues.TryToInteger(args[0], out var whole)
                ? EngineResult<Value>.Ok(Value.Rational(new BigRational(whole)))
                : EngineResult<Value>.Fail(NumericErrors.Domain("isimp", NumericValues.Describe(args[0])));
        }

        var fraction = args[0].AsRational;
        // With a single argument the stored fraction is returned unchanged.
        if (args.Count == 1)
        {
            return EngineResult<Value>.Ok(Value.Rational(fraction));
        }

        if (!NumericValues.TryToInteger(args[1], out var divisor) || divisor.IsZero)
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("isimp", NumericValues.Describe(args[1])));
        }

        // The divisor must divide numerator and denominator exactly, otherwise dividing would
        // change the value.
        if (fraction.Numerator % divisor != 0 || fraction.Denominator % divisor != 0)
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("isimp", $"{divisor} does not divide both parts"));
        }

        return EngineResult<Value>.Ok(Value.Rational(new BigRational(
            fraction.Numerator / divisor,
            fraction.Denominator / divisor)));
    }

    public static EngineResult<Value> RecurringDecimalDetect(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        BigRational fraction;
        if (args[0].Kind == ValueKind.Rational)
        {
            fraction = args[0].AsRational;
        }
        else if (NumericValues.TryToInteger(args[0], out var whole))
        {
            fraction = new BigRational(whole);
        }
        else
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("recurring_decimal_detect", NumericValues.Describe(args[0])));
        }

        // The first returned string holds the non-recurring digits after the point, not the
        // integer part.
        var (wholePart, recurring) = ExpandFraction(fraction);
        return EngineResult<Value>.Ok(Value.Bag([Value.Text(wholePart), Value.Text(recurring)]));
    }

    #endregion

    #region Factorisation engine

    /// <summary>
    /// Full factorisation via trial division up to
    /// <see cref="TrialDivisionLimit"/>, then Pollard-rho for the remaining
    /// cofactor, with Miller-Rabin deciding when a cofactor is prime.
    /// </summary>
    internal static IReadOnlyList<(BigInteger Prime, int Exponent)> Factorise(BigInteger n)
    {
        // The sorted dictionary keeps primes ascending and counts repeats as exponents.
        var acc = new SortedDictionary<BigInteger, int>();

        // Candidates 2, then the odd numbers 3, 5, 7, 9, 11, …
        for (long p = 2; p <= TrialDivisionLimit && BigInteger.Multiply((BigInteger)p, (BigInteger)p) <= n; p = NextTrial(p))
        {
            while (n % p == 0)
            {
                Add(acc, (BigInteger)p);
                n /= p;
            }
        }

        // Whatever remains above 1 is a prime, or a cofactor whose prime factors all exceed the
        // trial limit.
        if (n > BigInteger.One)
        {
            FactoriseLarge(n, acc);
        }

        return acc.Select(static kv => (kv.Key, kv.Value)).ToList();
    }

    /// <summary>
    /// Recursively splits n into a factor and its cofactor until every piece passes
    /// IsProbablePrime. All pieces land in the shared accumulator.
    /// </summary>
    private static void FactoriseLarge(BigInteger n, SortedDictionary<BigInteger, int> acc)
    {
        if (n == BigInteger.One)
        {
            return;
        }

        if (IsProbablePrime(n))
        {
            Add(acc, n);
            return;
        }

        var factor = PollardRho(n);
        FactoriseLarge(factor, acc);
        FactoriseLarge(n / factor, acc);
    }

    /// <summary>
    /// Classic Pollard-rho (Floyd cycle detection) with a rotating
    /// constant <c>c</c> so a bad start point doesn't loop forever: any
    /// <c>d == n</c> (no proper factor found this run) just tries the next
    /// <c>c</c>. Callers pass composites only, so a proper factor exists.
    /// </summary>
    internal static BigInteger PollardRho(BigInteger n)
    {
        // Even input returns 2 directly, without running the iteration.
        if (n.IsEven)
        {
            return new BigInteger(2);
        }

        var c = BigInteger.One;
        while (true)
        {
            // x and y restart at 2 for every new constant c.
            var x = new BigInteger(2);
            var y = new BigInteger(2);
            var d = BigInteger.One;
            while (d == BigInteger.One)
            {
                // x advances one step of x²+c mod n while y advances two. A gcd above 1 appears
                // once the two sequences collide modulo a hidden factor of n.
                x = (x * x + c) % n;
                y = (y * y + c) % n;
                y = (y * y + c) % n;
                d = BigInteger.GreatestCommonDivisor(BigInteger.Abs(x - y), n);
            }

            // d == n means the sequences collided modulo n itself and gave no factor, so the next
            // c is tried.
            if (d != n)
            {
                return d;
            }

            c++;
        }
    }

    /// <summary>
    /// Screening divisors are checked before Miller-Rabin. Equality means n is prime, and
    /// divisibility means it is composite.
    /// </summary>
    private static readonly int[] SmallPrimes = [2, 3, 5, 7, 11, 13, 17, 19, 23, 29, 31, 37];

    private static readonly BigInteger[] MillerRabinBases =
    [
        2, 3, 5, 7, 11, 13, 17, 19, 23, 29, 31, 37,
    ];

    /// <summary>Miller-Rabin with a fixed base set: small-prime divisor
    /// screen first, then the bases 2…37, which make the test exact
    /// below ~3.1·10²³.</summary>
    internal static bool IsProbablePrime(BigInteger n)
    {
        if (n < 2)
        {
            return false;
        }

        foreach (var p in SmallPrimes)
        {
            if (n == p)
            {
                return true;
            }

            if (n % p == 0)
            {
                return false;
            }
        }

        // Writes n-1 as d·2^s with d odd. For example, n=41 gives 40 = 5·2³, so d=5 and s=3.
        var d = n - BigInteger.One;
        var s = 0;
        while (d.IsEven)
        {
            d /= 2;
            s++;
        }

        foreach (var a in MillerRabinBases)
        {
            if (a >= n)
            {
                continue;
            }

            var x = BigInteger.ModPow(a, d, n);
            // When a^d mod n is 1 or n-1, base a gives no evidence of compositeness, so the next
            // base is tried.
            if (x == BigInteger.One || x == n - BigInteger.One)
            {
                continue;
            }

            var composite = true;
            // Squares up to s-1 times looking for n-1, and if it never appears, base a proves n
            // composite.
            for (var r = 1; r < s; r++)
            {
                x = (x * x) % n;
                if (x == n - BigInteger.One)
                {
                    composite = false;
                    break;
                }
            }

            if (composite)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>2, 3, 5, 7, 9, 11, … — 2 followed by every odd number,
    /// avoiding a full prime sieve for a single factorise call.</summary>
    private static long NextTrial(long p) => p == 2 ? 3 : p + 2;

    private static void Add(SortedDictionary<BigInteger, int> acc, BigInteger prime)
    {
        // TryGetValue leaves count at 0 for a new prime, so its first occurrence stores 1.
        acc.TryGetValue(prime, out var count);
        acc[prime] = count + 1;
    }

    #endregion

    #region Recurring decimal

    /// <summary>
    /// Long division of the absolute fractional part of <paramref name="r"/>.
    /// Returns the non-recurring digits and the recurring digits; the
    /// recurring part is empty when the expansion terminates, and both are
    /// empty for a whole number.
    /// </summary>
    private static (string WholePart, string Recurring) ExpandFraction(BigRational r)
    {
        var abs = BigRational.Abs(r.GetFractionPart());
        var num = abs.Numerator;
        var den = abs.Denominator;

        if (num.IsZero)
        {
            return (string.Empty, string.Empty);
        }

        var digits = new List<char>();
        // Maps each remainder to the index of the digit it produced. Remainders stay below den, so
        // a repeat, or a zero remainder, ends the loop within den steps.
        var seenRemainders = new Dictionary<BigInteger, int>();
        var remainder = num;
        var recurringStart = -1;

        // For 1/6, remainder 1 gives digit 1 with remainder 4, and remainder 4 gives digit 6 with
        // remainder 4 again. That repeat sets recurringStart=1 and returns ("1", "6"). For 1/4 the
        // digits are 2 and then 5, the remainder reaches 0, and the result is ("25", "").
        while (!remainder.IsZero)
        {
            if (seenRemainders.TryGetValue(remainder, out var prevIndex))
            {
                recurringStart = prevIndex;
                break;
            }

            seenRemainders[remainder] = digits.Count;
            remainder *= 10;
            var digit = remainder / den;
            // The remainder is below den before the ×10 step, so each digit is 0–9.
            digits.Add((char)('0' + digit));
            remainder %= den;
        }

        if (recurringStart < 0)
        {
            return (new string([.. digits]), string.Empty);
        }

        var nonRecurring = new string([.. digits.Take(recurringStart)]);
        var recurring = new string([.. digits.Skip(recurringStart)]);
        return (nonRecurring, recurring);
    }

    #endregion

    /// <summary>
    /// Converts args[0] and args[1]. On failure both outputs are zeroed, because a short-circuited
    /// second conversion would otherwise leave b unassigned.
    /// </summary>
    private static bool TryTwoInts(IReadOnlyList<Value> args, string fn, out BigInteger a, out BigInteger b, out EngineError? err)
    {
        if (!NumericValues.TryToInteger(args[0], out a) || !NumericValues.TryToInteger(args[1], out b))
        {
            a = b = BigInteger.Zero;
            err = NumericErrors.Domain(fn, "non-integer argument");
            return false;
        }

        err = null;
        return true;
    }

    /// <summary>
    /// Adds a non-negativity check for nPr and nCr. On success err keeps the null set by
    /// TryTwoInts.
    /// </summary>
    private static bool TryTwoNonNegInts(IReadOnlyList<Value> args, string fn, out BigInteger a, out BigInteger b, out EngineError? err)
    {
        if (!TryTwoInts(args, fn, out a, out b, out err))
        {
            return false;
        }

        if (a.Sign < 0 || b.Sign < 0)
        {
            err = NumericErrors.Domain(fn, "negative argument");
            return false;
        }

        return true;
    }
}
