/*
 * Maps spreadsheet function names to decimal implementations and runs them. The constructor fills
 * one case-insensitive table, where each entry holds a body, its minimum and maximum argument
 * counts and a refreshable flag. TryInvoke canonicalises the name, finds the entry, checks the
 * argument count and then runs the body. Most bodies gather numbers through the SpreadsheetValues
 * helpers, compute in decimal and report bad input as an EngineResult failure rather than an
 * exception. CORREL, RSQ, SLOPE and INTERCEPT instead pack numeric cells into bags and call the
 * engine dispatcher held in a field. The IFunctionRegistry members describe the same table that
 * TryInvoke uses.
 */
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Spreadsheet.Functions;

/// <summary>
/// The spreadsheet's own numeric-statistics surface: decimal-faithful Excel semantics
/// presented as Excel <c>UPPER</c> names. Aggregation, dispersion, rounding, logical,
/// robust / kth-stat, conditional, lookup and text functions are computed here in
/// <c>decimal</c>; the two-argument regression functions route to the engine's
/// bivariate regression through a <see cref="FunctionDispatcher"/>. The observable
/// contract is <see cref="ILeibnizFunctionSource.TryInvoke"/>.
/// </summary>
public sealed class SpreadsheetFunctionSource : ILeibnizFunctionSource, IFunctionRegistry
{
    /// <summary>
    /// Category stamped on every descriptor that TryGet and Enumerate build, whatever the function.
    /// </summary>
    private const string Category = "spreadsheet";

    /// <summary>A spreadsheet function with its arity bounds.</summary>
    private readonly record struct Entry(Func<IReadOnlyList<Value>, EngineResult<Value>> Body, int Min, int Max, bool Refreshable);

    /// <summary>
    /// Picks the rounding branch inside RoundFamily, and also the function name that RoundFamily
    /// puts in its error results.
    /// </summary>
    private enum RoundMode
    {
        HalfAwayFromZero,
        Up,
        Down,
    }

    /// <summary>
    /// Keyed by canonical name with an OrdinalIgnoreCase comparer, so casing never splits an entry;
    /// Add writes through the indexer, so registering a name twice keeps the later body.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used only by the regression functions, which is why Correl, Rsq, Slope and Intercept are
    /// instance methods while the rest are static.
    /// </summary>
    private readonly FunctionDispatcher _leibniz = new FunctionDispatcher();

    /// <summary>
    /// The table is complete once construction returns; none of the shown members add or remove
    /// entries afterwards.
    /// </summary>
    public SpreadsheetFunctionSource() => RegisterAll();

    /// <inheritdoc />
    public bool TryInvoke(string name, IReadOnlyList<Value> args, FunctionInvocationContext context, out EngineResult<Value> result)
    {
        // Null name or args throws instead of returning false, so a false return always means the
        // name was not recognised.
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(args);

        // Two ways to miss: the canonicaliser rejects the name, or it yields a canonical name that
        // has no entry here. Either way the method returns false with a default result, reporting
        // the name as not handled by this source.
        if (!SpreadsheetFunctionNames.TryCanonicalise(name, out var canonical)
            || !_entries.TryGetValue(canonical, out var entry))
        {
            result = default;
            return false;
        }

        // Arity is enforced here for every function, so bodies can index args[0], args[1] and
        // args[2] up to their registered minimum without checks. For example, MID called with 2
        // arguments fails here with Arity("MID", 3, 3, 2).
        if (args.Count < entry.Min || args.Count > entry.Max)
        {
            result = EngineResult<Value>.Fail(SpreadsheetFunctionErrors.Arity(canonical, entry.Min, entry.Max, args.Count));
            // Returns true even though the call failed: the name was recognised, and the failure
            // is the result.
            return true;
        }

        // A body may also return a failure; the method still reports true, because only an unknown
        // name yields false.
        result = entry.Body(args);
        return true;
    }

    /// <inheritdoc />
    public bool TryGet(string name, out FunctionDescriptor descriptor)
    {
        // Same lookup path as TryInvoke, so the descriptor carries the canonical spelling and not
        // the caller's.
        if (SpreadsheetFunctionNames.TryCanonicalise(name, out var canonical)
            && _entries.TryGetValue(canonical, out var entry))
        {
            descriptor = new FunctionDescriptor(canonical, entry.Min, entry.Max, Category, entry.Refreshable);
            return true;
        }

        // On a miss the descriptor is a null placeholder, so callers must test the return value
        // before touching it.
        descriptor = null!;
        return false;
    }

    // IFunctionRegistry

    IEnumerable<FunctionDescriptor> IFunctionRegistry.Enumerate()
        => _entries.Select(kv => new FunctionDescriptor(kv.Key, kv.Value.Min, kv.Value.Max, Category, kv.Value.Refreshable));

    /// <summary>
    /// The explicit interface member forwards to the public TryGet, so both views resolve names
    /// identically.
    /// </summary>
    bool IFunctionRegistry.TryGet(string name, out FunctionDescriptor desc) => TryGet(name, out desc);

    // --------------------------------------------------------------------------
    // Registration

    private void Add(string canonical, int min, int max, Func<IReadOnlyList<Value>, EngineResult<Value>> body, bool refreshable = false)
        => _entries[canonical] = new Entry(body, min, max, refreshable);

    /// <summary>
    /// An upper bound of int.MaxValue marks a variadic function; a fixed-arity function registers
    /// the same number for min and max.
    /// </summary>
    private void RegisterAll()
    {
        // Aggregation.
        Add("SUM", 1, int.MaxValue, Sum);
        Add("AVERAGE", 1, int.MaxValue, Average);
        Add("MEDIAN", 1, int.MaxValue, Median);
        Add("MIN", 1, int.MaxValue, Min);
        Add("MAX", 1, int.MaxValue, Max);
        Add("PRODUCT", 1, int.MaxValue, Product);
        Add("COUNT", 1, int.MaxValue, Count);
        Add("COUNTA", 1, int.MaxValue, CountA);
        Add("COUNTBLANK", 1, int.MaxValue, CountBlank);
        Add("COUNTIF", 2, 2, CountIf);

        // Dispersion (decimal-faithful).
        Add("STDEV", 1, int.MaxValue, args => Dispersion(args, "STDEV", sample: true, sqrt: true));
        // The sample flag chooses the n−1 denominator, and the sqrt flag chooses standard
        // deviation over variance; the four names cover each combination.
        Add("STDEVP", 1, int.MaxValue, args => Dispersion(args, "STDEVP", sample: false, sqrt: true));
        Add("VAR", 1, int.MaxValue, args => Dispersion(args, "VAR", sample: true, sqrt: false));
        Add("VARP", 1, int.MaxValue, args => Dispersion(args, "VARP", sample: false, sqrt: false));

        // Numeric.
        Add("ROUND", 2, 2, args => RoundFamily(args, RoundMode.HalfAwayFromZero));
        // All three rounding names share RoundFamily and need exactly a number and a digits count.
        Add("ROUNDUP", 2, 2, args => RoundFamily(args, RoundMode.Up));
        Add("ROUNDDOWN", 2, 2, args => RoundFamily(args, RoundMode.Down));
        // The digits argument is optional; Trunc defaults it to 0.
        Add("TRUNC", 1, 2, Trunc);
        Add("FLOOR", 1, 1, Floor);
        Add("CEILING", 1, 1, Ceiling);
        Add("ABS", 1, 1, Abs);
        Add("SQRT", 1, 1, Sqrt);
        Add("POWER", 2, 2, Power);
        Add("INT", 1, 1, IntFloor);
        Add("MOD", 2, 2, Mod);
        // AND and OR share BoolFold and accept any number of arguments or ranges.
        Add("AND", 1, int.MaxValue, And);
        Add("OR", 1, int.MaxValue, Or);
        Add("NOT", 1, 1, Not);

        // Robust / kth-stat, conditional and lookup.
        Add("MODE", 1, int.MaxValue, Mode);
        Add("QUARTILE", 2, 2, Quartile);
        Add("RANK", 2, 3, Rank);
        Add("LARGE", 2, 2, Large);
        Add("SMALL", 2, 2, Small);
        // The optional third argument is the range whose cells are summed in place of the criteria
        // range.
        Add("SUMIF", 2, 3, SumIf);
        Add("AVERAGEIF", 2, 3, AverageIf);
        Add("SUMPRODUCT", 1, int.MaxValue, SumProduct);
        Add("LOOKUP", 3, 3, Lookup);

        // Text.
        Add("LEN", 1, 1, Len);
        Add("LEFT", 1, 2, Left);
        Add("RIGHT", 1, 2, Right);
        Add("MID", 3, 3, Mid);
        Add("CONCAT", 1, int.MaxValue, Concat);
        Add("TRIM", 1, 1, Trim);
        Add("UPPER", 1, 1, Upper);
        Add("LOWER", 1, 1, Lower);

        // Regression (Excel 2-arg INTERCEPT/SLOPE/RSQ/CORREL route to the engine's
        // regression functions).
        Add("CORREL", 2, 2, Correl);
        // SLOPE and INTERCEPT share RegressionCoefficient and differ only in the bag index they
        // read.
        Add("SLOPE", 2, 2, Slope);
        Add("INTERCEPT", 2, 2, Intercept);
        Add("RSQ", 2, 2, Rsq);
    }

    // --------------------------------------------------------------------------
    // Aggregation

    private static EngineResult<Value> Sum(IReadOnlyList<Value> args)
    {
        // Collects the numeric values of all arguments; when collection fails, fail holds the
        // error and is returned unchanged.
        if (!SpreadsheetValues.TryCollectNumbers(args, "SUM", out var vs, out var fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        // Starts at zero, so an argument list with no numbers sums to 0 rather than failing.
        decimal acc = 0;
        foreach (var v in vs)
        {
            acc += v;
        }

        return SpreadsheetValues.Number(acc);
    }

    private static EngineResult<Value> Average(IReadOnlyList<Value> args)
    {
        if (!SpreadsheetValues.TryCollectNumbers(args, "AVERAGE", out var vs, out var fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        // Tested before the division, which would otherwise throw DivideByZeroException; an
        // average of no numbers is reported as Empty.
        if (vs.Count == 0)
        {
            return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.Empty("AVERAGE"));
        }

        decimal acc = 0;
        foreach (var v in vs)
        {
            acc += v;
        }

        // Decimal division by the count, e.g. values 1, 2, 4 give 7 / 3.
        return SpreadsheetValues.Number(acc / vs.Count);
    }

    private static EngineResult<Value> Median(IReadOnlyList<Value> args)
    {
        if (!SpreadsheetValues.TryCollectNumbers(args, "MEDIAN", out var vs, out var fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        if (vs.Count == 0)
        {
            return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.Empty("MEDIAN"));
        }

        // Sorting is needed to pick middle elements. With 3 values the result is index 1; with [1,
        // 2, 3, 9] it is (2 + 3) / 2 = 2.5.
        vs.Sort();
        var n = vs.Count;
        return SpreadsheetValues.Number(n % 2 == 1 ? vs[n / 2] : (vs[(n / 2) - 1] + vs[n / 2]) / 2m);
    }

    private static EngineResult<Value> Min(IReadOnlyList<Value> args) => Extremum(args, "MIN", takeMax: false);

    private static EngineResult<Value> Max(IReadOnlyList<Value> args) => Extremum(args, "MAX", takeMax: true);

    /// <summary>
    /// Shared by MIN and MAX; takeMax flips the comparison and fn names the function in collection
    /// errors.
    /// </summary>
    private static EngineResult<Value> Extremum(IReadOnlyList<Value> args, string fn, bool takeMax)
    {
        if (!SpreadsheetValues.TryCollectNumbers(args, fn, out var vs, out var fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        // Excel returns 0 when the range holds no numeric cells.
        if (vs.Count == 0)
        {
            return SpreadsheetValues.Number(0);
        }

        // Seeded from the first value instead of 0, so all-negative data works: MAX of −5 and −2
        // yields −2, not 0.
        var best = vs[0];
        foreach (var v in vs)
        {
            // Strict comparison, so only a strictly better value replaces the current best.
            if (takeMax ? v > best : v < best)
            {
                best = v;
            }
        }

        return SpreadsheetValues.Number(best);
    }

    private static EngineResult<Value> Product(IReadOnlyList<Value> args)
    {
        if (!SpreadsheetValues.TryCollectNumbers(args, "PRODUCT", out var vs, out var fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        // No numbers yields 0 rather than the multiplicative seed 1.
        if (vs.Count == 0)
        {
            return SpreadsheetValues.Number(0);
        }

        // Multiplicative identity, e.g. values 2, 3, 4 multiply to 24.
        decimal acc = 1;
        foreach (var v in vs)
        {
            acc *= v;
        }

        return SpreadsheetValues.Number(acc);
    }

    /// <summary>
    /// Flattens every argument and counts only cells IsNumeric accepts; it has no failure path, so
    /// text or errors just go uncounted.
    /// </summary>
    private static EngineResult<Value> Count(IReadOnlyList<Value> args)
    {
        var n = 0;
        foreach (var v in SpreadsheetValues.FlattenAll(args))
        {
            if (SpreadsheetValues.IsNumeric(v))
            {
                n++;
            }
        }

        return SpreadsheetValues.Count(n);
    }

    /// <summary>
    /// Counts every flattened cell that is not blank, whatever its kind.
    /// </summary>
    private static EngineResult<Value> CountA(IReadOnlyList<Value> args)
    {
        var n = 0;
        foreach (var v in SpreadsheetValues.FlattenAll(args))
        {
            if (!SpreadsheetValues.IsBlank(v))
            {
                n++;
            }
        }

        return SpreadsheetValues.Count(n);
    }

    /// <summary>
    /// Counts flattened cells that IsBlank accepts, the complement of COUNTA over the same cells.
    /// </summary>
    private static EngineResult<Value> CountBlank(IReadOnlyList<Value> args)
    {
        var n = 0;
        foreach (var v in SpreadsheetValues.FlattenAll(args))
        {
            if (SpreadsheetValues.IsBlank(v))
            {
                n++;
            }
        }

        return SpreadsheetValues.Count(n);
    }

    /// <summary>
    /// The criterion is parsed once from the second argument, then tested against each cell of the
    /// first argument only.
    /// </summary>
    private static EngineResult<Value> CountIf(IReadOnlyList<Value> args)
    {
        var crit = SpreadsheetCriterion.Parse(args[1]);
        var n = 0;
        foreach (var cell in SpreadsheetValues.Flatten(args[0]))
        {
            if (crit.Matches(cell))
            {
                n++;
            }
        }

        return SpreadsheetValues.Count(n);
    }

    // --------------------------------------------------------------------------
    // Dispersion

    /// <summary>
    /// Variance / standard deviation, decimal-faithful Excel semantics: the mean and
    /// accumulator are <c>decimal</c> and the sqrt is <see cref="DecimalMath.Sqrt"/>.
    /// The data is summed in document order as a left-fold.
    /// </summary>
    private static EngineResult<Value> Dispersion(IReadOnlyList<Value> args, string fn, bool sample, bool sqrt)
    {
        // Uses the same numeric collection as SUM, so each name in the dispersion family sees the
        // same set of values.
        if (!SpreadsheetValues.TryCollectNumbers(args, fn, out var xs, out var fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        var n = xs.Count;
        if (n == 0)
        {
            return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.Empty(fn));
        }

        // A sample statistic over one value would divide by n − 1 = 0, so it is rejected before
        // any arithmetic.
        if (sample && n < 2)
        {
            return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.Domain(fn, "sample statistic needs at least 2 numeric values"));
        }

        // Mean: decimal left-fold in document order, then divide.
        decimal sum = 0;
        foreach (var x in xs)
        {
            sum += x;
        }

        // The mean feeds the second pass; both passes read the same list in the same order.
        var mean = sum / n;

        // Sum of squared deviations, also a decimal left-fold in document order.
        decimal ss = 0;
        foreach (var x in xs)
        {
            // Deviations are taken from the decimal mean. For 2, 4, 4, 4, 5, 5, 7, 9 the mean is 5
            // and ss = 32, which gives VARP 4, STDEVP 2 and VAR 32/7.
            var d = x - mean;
            ss += d * d;
        }

        // The denominator is n − 1 for the sample forms and n for the population forms; n ≥ 2 is
        // already guaranteed when sample is set.
        var denom = (decimal)(sample ? n - 1 : n);
        var variance = ss / denom;
        return sqrt
            ? SpreadsheetValues.Number(DecimalMath.Sqrt(variance))
            : SpreadsheetValues.Number(variance);
    }

    // --------------------------------------------------------------------------
    // Numeric

    private static EngineResult<Value> RoundFamily(IReadOnlyList<Value> args, RoundMode mode)
    {
        // Only used to label error results with the name the caller invoked.
        var fn = mode switch
        {
            RoundMode.Up => "ROUNDUP",
            RoundMode.Down => "ROUNDDOWN",
            _ => "ROUND",
        };

        // The number must be a scalar and digits an integer; each check returns its own failure.
        if (!SpreadsheetValues.TryScalar(args[0], fn, "number", out var x, out var fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        if (!SpreadsheetValues.TryInt(args[1], fn, "digits", out var digits, out fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        // Scaling moves the target digit to the units place, so every mode below only needs to
        // round to a whole number before the division by pow undoes the scaling.
        var scaled = ScaleByPow10(x, digits, out var pow);
        // Up truncates and then steps one unit away from zero unless the value is already whole.
        // ROUNDUP(−2.31, 1) scales to −23.1, truncates to −23, adds sign −1 to give −24, and
        // returns −2.4. ROUND(2.345, 2) scales to 234.5 and rounds to 235, giving 2.35.
        decimal r = mode switch
        {
            RoundMode.HalfAwayFromZero => Math.Round(scaled, MidpointRounding.AwayFromZero),
            RoundMode.Up => decimal.Truncate(scaled) == scaled ? scaled : decimal.Truncate(scaled) + Math.Sign(scaled),
            RoundMode.Down => decimal.Truncate(scaled),
            _ => scaled,
        };

        // With negative digits pow is a fraction. ROUND(1234.5, −2) scales to 12.345, rounds to
        // 12, and 12 / 0.01 = 1200.
        return SpreadsheetValues.Number(r / pow);
    }

    /// <summary>
    /// Scales <c>value</c> by <c>10^digits</c> exactly (digits may be negative); returns in
    /// <c>pow</c> the factor that dividing the scaled value by undoes the scaling.
    /// </summary>
    private static decimal ScaleByPow10(decimal value, int digits, out decimal pow)
    {
        // Builds 10^|digits| by repeated decimal multiplication; the factor leaves decimal's range
        // at 10^29, where the multiplication throws OverflowException.
        pow = 1m;
        var p = Math.Abs(digits);
        for (var i = 0; i < p; i++)
        {
            pow *= 10m;
        }

        if (digits >= 0)
        {
            return value * pow;
        }

        // For negative digits the value is divided, and pow becomes the reciprocal, so the
        // caller's division by pow multiplies the scaling back out. For digits −2, pow ends as
        // 0.01.
        var scaled = value / pow;
        pow = 1m / pow;
        return scaled;
    }

    /// <summary>
    /// With digits left at 0, ScaleByPow10 returns the value unchanged with pow 1, so this reduces
    /// to plain truncation.
    /// </summary>
    private static EngineResult<Value> Trunc(IReadOnlyList<Value> args)
    {
        if (!SpreadsheetValues.TryScalar(args[0], "TRUNC", "number", out var x, out var fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        var digits = 0;
        if (args.Count == 2 && !SpreadsheetValues.TryInt(args[1], "TRUNC", "digits", out digits, out fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        // decimal.Truncate drops digits toward zero, so TRUNC(−2.7) is −2 while INT(−2.7) is −3.
        var scaled = decimal.Truncate(ScaleByPow10(x, digits, out var pow));
        return SpreadsheetValues.Number(scaled / pow);
    }

    /// <summary>
    /// Single-argument form: rounds toward negative infinity to a whole number, e.g. −2.5 becomes
    /// −3.
    /// </summary>
    private static EngineResult<Value> Floor(IReadOnlyList<Value> args)
    {
        if (!SpreadsheetValues.TryScalar(args[0], "FLOOR", "number", out var x, out var fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        return SpreadsheetValues.Number(Math.Floor(x));
    }

    /// <summary>
    /// Rounds toward positive infinity to a whole number, e.g. −2.5 becomes −2 and 2.1 becomes 3.
    /// </summary>
    private static EngineResult<Value> Ceiling(IReadOnlyList<Value> args)
    {
        if (!SpreadsheetValues.TryScalar(args[0], "CEILING", "number", out var x, out var fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        return SpreadsheetValues.Number(Math.Ceiling(x));
    }

    private static EngineResult<Value> Abs(IReadOnlyList<Value> args)
    {
        if (!SpreadsheetValues.TryScalar(args[0], "ABS", "number", out var x, out var fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        return SpreadsheetValues.Number(Math.Abs(x));
    }

    /// <summary>
    /// Negative input is rejected before DecimalMath.Sqrt is reached, so zero is the smallest value
    /// passed on.
    /// </summary>
    private static EngineResult<Value> Sqrt(IReadOnlyList<Value> args)
    {
        if (!SpreadsheetValues.TryScalar(args[0], "SQRT", "number", out var x, out var fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        if (x < 0)
        {
            return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.NonRealResult("SQRT", "argument is negative"));
        }

        // Decimal sqrt rather than IEEE 754 double.
        return SpreadsheetValues.Number(DecimalMath.Sqrt(x));
    }

    private static EngineResult<Value> Power(IReadOnlyList<Value> args)
    {
        if (!SpreadsheetValues.TryScalar(args[0], "POWER", "base", out var x, out var fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        if (!SpreadsheetValues.TryScalar(args[1], "POWER", "exponent", out var e, out fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        // An integer exponent of magnitude up to 64 stays in decimal, exact for the typical
        // small spreadsheet exponent. Any other exponent goes through double.
        if (decimal.Truncate(e) == e && Math.Abs(e) <= 64m)
        {
            // Repeated multiplication |e| times; an exponent of 0 leaves 1, so 0^0 yields 1.
            // POWER(2, −3) multiplies to 8 and then inverts to 0.125.
            decimal acc = 1;
            try
            {
                // The cast is safe because the guard above caps |e| at 64.
                for (var i = 0; i < (int)Math.Abs(e); i++)
                {
                    acc *= x;
                }
            }
            catch (OverflowException)
            {
                // Catches decimal overflow from the loop only, turning something like POWER(10,
                // 40) into a failure result instead of an exception.
                return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.NonRealResult("POWER", "result is out of range"));
            }

            // The inversion happens after the loop; a zero base would leave acc at 0, and 1m / 0
            // would throw, so that case is reported as division by zero first.
            if (e < 0)
            {
                if (x == 0)
                {
                    return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.DivByZero("POWER"));
                }

                acc = 1m / acc;
            }

            return SpreadsheetValues.Number(acc);
        }

        // Fractional or large exponents run in double precision, e.g. POWER(−8, 0.5) yields NaN
        // and fails below.
        var r = Math.Pow((double)x, (double)e);
        // Checked before the cast because converting a NaN, infinite or out-of-range double to
        // decimal throws OverflowException.
        if (double.IsNaN(r) || double.IsInfinity(r) || r > (double)decimal.MaxValue || r < (double)decimal.MinValue)
        {
            return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.NonRealResult("POWER", "result is out of range"));
        }

        return SpreadsheetValues.Number((decimal)r);
    }

    /// <summary>
    /// Floors toward negative infinity like FLOOR, so INT(−2.5) is −3.
    /// </summary>
    private static EngineResult<Value> IntFloor(IReadOnlyList<Value> args)
    {
        if (!SpreadsheetValues.TryScalar(args[0], "INT", "number", out var x, out var fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        return SpreadsheetValues.Number(Math.Floor(x));
    }

    private static EngineResult<Value> Mod(IReadOnlyList<Value> args)
    {
        if (!SpreadsheetValues.TryScalar(args[0], "MOD", "number", out var x, out var fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        if (!SpreadsheetValues.TryScalar(args[1], "MOD", "divisor", out var d, out fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        // Tested before x / d, which would throw DivideByZeroException on a zero decimal divisor.
        if (d == 0)
        {
            return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.DivByZero("MOD"));
        }

        // Excel MOD takes the sign of the divisor: x - d * floor(x / d).
        var q = Math.Floor(x / d);
        // MOD(−7, 3): −7 / 3 floors to −3, giving −7 − 3·(−3) = 2. MOD(7, −3): 7 / −3 floors to
        // −3, giving 7 − (−3)(−3) = −2.
        return SpreadsheetValues.Number(x - d * q);
    }

    /// <summary>
    /// AND seeds with true and OR with false; each flattened logical cell is folded in turn.
    /// </summary>
    private static EngineResult<Value> And(IReadOnlyList<Value> args)
        => BoolFold(args, "AND", seed: true, (acc, b) => acc && b);

    private static EngineResult<Value> Or(IReadOnlyList<Value> args)
        => BoolFold(args, "OR", seed: false, (acc, b) => acc || b);

    private static EngineResult<Value> BoolFold(IReadOnlyList<Value> args, string fn, bool seed, Func<bool, bool, bool> fold)
    {
        bool acc = seed;
        var any = false;
        // The fold never stops early: a non-Bool cell after a deciding value still fails the call,
        // e.g. AND(FALSE, 1) fails because 1 is a number.
        foreach (var cell in SpreadsheetValues.FlattenAll(args))
        {
            if (SpreadsheetValues.IsBlank(cell))
            {
                continue;
            }

            if (cell.Kind != ValueKind.Bool)
            {
                return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.Domain(fn, $"a {cell.Kind} argument is not a logical value"));
            }

            acc = fold(acc, cell.AsBool);
            any = true;
        }

        // When every cell was blank there is nothing to fold, so the seed is not returned as an
        // answer.
        if (!any)
        {
            return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.Domain(fn, "no logical values"));
        }

        return EngineResult<Value>.Ok(Value.Bool(acc));
    }

    /// <summary>
    /// A single-element bag is unwrapped so a one-cell range works; a larger bag keeps kind Bag and
    /// fails the Bool check.
    /// </summary>
    private static EngineResult<Value> Not(IReadOnlyList<Value> args)
    {
        var v = args[0];
        if (v.Kind == ValueKind.Bag && v.AsBag.Count == 1)
        {
            v = v.AsBag[0];
        }

        if (v.Kind != ValueKind.Bool)
        {
            return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.Domain("NOT", $"argument is a {v.Kind}, not a Bool"));
        }

        return EngineResult<Value>.Ok(Value.Bool(!v.AsBool));
    }

    // --------------------------------------------------------------------------
    // Robust / kth-stat

    /// <summary>Single modal value: the most frequent value, ties broken by the smallest.</summary>
    private static EngineResult<Value> Mode(IReadOnlyList<Value> args)
    {
        // Collects numbers across all arguments, as SUM does.
        if (!SpreadsheetValues.TryCollectNumbers(args, "MODE", out var vs, out var fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        if (vs.Count == 0)
        {
            return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.Empty("MODE"));
        }

        // Group by exact decimal value so 1 and 1.0 are one bucket.
        var counts = new Dictionary<decimal, int>();
        foreach (var v in vs)
        {
            counts[v] = counts.TryGetValue(v, out var c) ? c + 1 : 1;
        }

        // best is the highest frequency; a value of 1 means every value is distinct. For 1, 2, 2,
        // 3, 3 both 2 and 3 occur twice, and the smaller, 2, is returned.
        var best = counts.Values.Max();
        if (best <= 1)
        {
            return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.NotFound("MODE", "no value repeats (no mode)"));
        }

        // Ties return the smallest of the modal values.
        return SpreadsheetValues.Number(counts.Where(kv => kv.Value == best).Select(kv => kv.Key).Min());
    }

    /// <summary>
    /// Quartile 0–4: linear interpolation over the sorted values
    /// (see <see cref="PercentileExact"/>).
    /// </summary>
    private static EngineResult<Value> Quartile(IReadOnlyList<Value> args)
    {
        // Only the first argument is data; the second is the quartile number read below.
        if (!SpreadsheetValues.TryCollectNumbers(new[] { args[0] }, "QUARTILE", out var vs, out var fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        if (vs.Count == 0)
        {
            return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.Empty("QUARTILE"));
        }

        if (!SpreadsheetValues.TryInt(args[1], "QUARTILE", "quart", out var q, out fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        // Quartile q maps to percent q × 25: 0 gives the minimum, 2 the median and 4 the maximum
        // of the sorted values.
        if (q < 0 || q > 4)
        {
            return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.Domain("QUARTILE", "quart must be in 0..4"));
        }

        vs.Sort();
        return SpreadsheetValues.Number(PercentileExact(vs, q * 25));
    }

    /// <summary>
    /// RANK: the 1-based rank of <c>num</c> within the range. <c>order=0</c> is descending
    /// (1 + count of strictly larger), <c>order≠0</c> ascending (1 + count of strictly smaller).
    /// </summary>
    private static EngineResult<Value> Rank(IReadOnlyList<Value> args)
    {
        // Reads the number to rank as a scalar and collects the range from the second argument
        // only.
        if (!SpreadsheetValues.TryScalar(args[0], "RANK", "number", out var x, out var fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        if (!SpreadsheetValues.TryCollectNumbers(new[] { args[1] }, "RANK", out var vs, out fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        var ascending = false;
        if (args.Count == 3)
        {
            if (!SpreadsheetValues.TryInt(args[2], "RANK", "order", out var order, out fail))
            {
                return EngineResult<Value>.Fail(fail);
            }

            // Any non-zero order means ascending; 0 or an omitted order means descending.
            ascending = order != 0;
        }

        // Membership uses exact decimal equality, so a value absent from the range fails instead
        // of being given a position.
        if (!vs.Contains(x))
        {
            return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.NotFound("RANK", "number is not in the range"));
        }

        // Equal values share a rank. For range 5, 3, 3, 1 with x = 3, one value is larger, so the
        // descending rank is 2; one value is smaller, so the ascending rank is also 2.
        var rank = 1;
        foreach (var v in vs)
        {
            if (ascending ? v < x : v > x)
            {
                rank++;
            }
        }

        return SpreadsheetValues.Count(rank);
    }

    /// <summary>Kth largest value.</summary>
    private static EngineResult<Value> Large(IReadOnlyList<Value> args) => NthOrder(args, "LARGE", largest: true);

    /// <summary>Kth smallest value.</summary>
    private static EngineResult<Value> Small(IReadOnlyList<Value> args) => NthOrder(args, "SMALL", largest: false);

    /// <summary>
    /// k is checked against the collected count, so an empty range fails for every k, with the
    /// message range reading 1..0.
    /// </summary>
    private static EngineResult<Value> NthOrder(IReadOnlyList<Value> args, string fn, bool largest)
    {
        if (!SpreadsheetValues.TryCollectNumbers(new[] { args[0] }, fn, out var vs, out var fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        if (!SpreadsheetValues.TryInt(args[1], fn, "k", out var k, out fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        if (k < 1 || k > vs.Count)
        {
            return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.Domain(fn, $"k must be in 1..{vs.Count}"));
        }

        vs.Sort();
        // Sorted [1, 3, 5, 7]: LARGE with k = 1 reads index 3, which is 7; SMALL with k = 2 reads
        // index 1, which is 3.
        return SpreadsheetValues.Number(largest ? vs[vs.Count - k] : vs[k - 1]);
    }

    // --------------------------------------------------------------------------
    // Conditional family, lookup, text

    private static EngineResult<Value> SumIf(IReadOnlyList<Value> args)
    {
        // The criterion is tested against the criteria range; the addend comes from the optional
        // sum range at the same flattened index.
        var crit = SpreadsheetCriterion.Parse(args[1]);
        var rangeCells = SpreadsheetValues.Flatten(args[0]).ToList();
        var sumCells = args.Count == 3 ? SpreadsheetValues.Flatten(args[2]).ToList() : null;

        // Cells are paired by flattened position, so both ranges must hold the same number of
        // cells.
        if (sumCells != null && sumCells.Count != rangeCells.Count)
        {
            return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.Dimension(
                $"SUMIF: sum range has {sumCells.Count} cells but the criteria range has {rangeCells.Count}"));
        }

        decimal total = 0;
        for (var i = 0; i < rangeCells.Count; i++)
        {
            if (!crit.Matches(rangeCells[i]))
            {
                continue;
            }

            var addend = sumCells != null ? sumCells[i] : rangeCells[i];
            // A matched cell that is not numeric adds nothing and raises no error.
            if (SpreadsheetValues.IsNumeric(addend) && SpreadsheetValues.TryDecimal(addend, out var d))
            {
                total += d;
            }
        }

        return SpreadsheetValues.Number(total);
    }

    /// <summary>
    /// Same pairing as SumIf, but n counts only matched cells that were numeric and actually added.
    /// </summary>
    private static EngineResult<Value> AverageIf(IReadOnlyList<Value> args)
    {
        var crit = SpreadsheetCriterion.Parse(args[1]);
        var rangeCells = SpreadsheetValues.Flatten(args[0]).ToList();
        var sumCells = args.Count == 3 ? SpreadsheetValues.Flatten(args[2]).ToList() : null;

        if (sumCells != null && sumCells.Count != rangeCells.Count)
        {
            return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.Dimension(
                $"AVERAGEIF: average range has {sumCells.Count} cells but the criteria range has {rangeCells.Count}"));
        }

        decimal total = 0;
        var n = 0;
        for (var i = 0; i < rangeCells.Count; i++)
        {
            if (!crit.Matches(rangeCells[i]))
            {
                continue;
            }

            var addend = sumCells != null ? sumCells[i] : rangeCells[i];
            if (SpreadsheetValues.IsNumeric(addend) && SpreadsheetValues.TryDecimal(addend, out var d))
            {
                total += d;
                n++;
            }
        }

        // No numeric matched cell leaves n at 0, which is reported as division by zero rather than
        // an average.
        if (n == 0)
        {
            return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.DivByZero("AVERAGEIF"));
        }

        return SpreadsheetValues.Number(total / n);
    }

    private static EngineResult<Value> SumProduct(IReadOnlyList<Value> args)
    {
        // Each argument is flattened on its own; every flattened range must have the same length
        // as the first, which always exists because the minimum arity is 1.
        var ranges = args.Select(a => SpreadsheetValues.Flatten(a).ToList()).ToList();
        var len = ranges[0].Count;
        for (var k = 1; k < ranges.Count; k++)
        {
            if (ranges[k].Count != len)
            {
                return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.Dimension(
                    $"SUMPRODUCT: range {k + 1} has {ranges[k].Count} cells but range 1 has {len}"));
            }
        }

        decimal total = 0;
        for (var i = 0; i < len; i++)
        {
            decimal product = 1;
            foreach (var r in ranges)
            {
                var v = r[i];
                // A non-numeric cell counts as 0 and zeroes its whole row: (1, 2, 3) with (4, "x",
                // 6) gives 4 + 0 + 18 = 22.
                decimal d = 0;
                if (SpreadsheetValues.IsNumeric(v) && SpreadsheetValues.TryDecimal(v, out var dv))
                {
                    d = dv;
                }

                product *= d;
            }

            total += product;
        }

        return SpreadsheetValues.Number(total);
    }

    /// <summary>
    /// Exact-match scan in flattened order, where the first equal cell wins; the lookup range need
    /// not be sorted.
    /// </summary>
    private static EngineResult<Value> Lookup(IReadOnlyList<Value> args)
    {
        var v = args[0];
        // Unwraps a single-cell range so it compares as its only value.
        if (v.Kind == ValueKind.Bag && v.AsBag.Count == 1)
        {
            v = v.AsBag[0];
        }

        // Both ranges are flattened and paired by index, so a match at position i returns result
        // cell i.
        var lookup = SpreadsheetValues.Flatten(args[1]).ToList();
        var result = SpreadsheetValues.Flatten(args[2]).ToList();
        if (lookup.Count != result.Count)
        {
            return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.Dimension(
                $"LOOKUP: lookup range has {lookup.Count} cells but result range has {result.Count}"));
        }

        for (var i = 0; i < lookup.Count; i++)
        {
            if (ValuesEqual(v, lookup[i]))
            {
                return EngineResult<Value>.Ok(result[i]);
            }
        }

        return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.NotFound("LOOKUP", "value not found in the lookup range"));
    }

    /// <summary>Exact equality for LOOKUP: numerics by decimal value, otherwise case-insensitive text.</summary>
    private static bool ValuesEqual(Value a, Value b)
    {
        // Numbers compare by decimal value, so 1 and 1.00 match. A number never equals text, even
        // text that looks numeric. Two non-numbers compare as case-insensitive text, so "abc"
        // matches "ABC".
        var an = SpreadsheetValues.IsNumeric(a) && SpreadsheetValues.TryDecimal(a, out _);
        var bn = SpreadsheetValues.IsNumeric(b) && SpreadsheetValues.TryDecimal(b, out _);
        if (an && bn)
        {
            SpreadsheetValues.TryDecimal(a, out var x);
            SpreadsheetValues.TryDecimal(b, out var y);
            return x == y;
        }

        if (an != bn)
        {
            return false;
        }

        return string.Equals(SpreadsheetValues.AsText(a), SpreadsheetValues.AsText(b), StringComparison.OrdinalIgnoreCase);
    }

    // Text

    private static EngineResult<Value> Len(IReadOnlyList<Value> args)
        => SpreadsheetValues.Count(SpreadsheetValues.AsText(args[0]).Length);

    /// <summary>
    /// num_chars defaults to 1 and is clamped to the length, so LEFT("ab", 5) yields "ab".
    /// </summary>
    private static EngineResult<Value> Left(IReadOnlyList<Value> args)
    {
        var s = SpreadsheetValues.AsText(args[0]);
        var n = 1;
        if (args.Count == 2 && !SpreadsheetValues.TryInt(args[1], "LEFT", "num_chars", out n, out var fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        if (n < 0)
        {
            return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.Domain("LEFT", "num_chars is negative"));
        }

        n = Math.Min(n, s.Length);
        return EngineResult<Value>.Ok(Value.Text(s[..n]));
    }

    private static EngineResult<Value> Right(IReadOnlyList<Value> args)
    {
        var s = SpreadsheetValues.AsText(args[0]);
        var n = 1;
        if (args.Count == 2 && !SpreadsheetValues.TryInt(args[1], "RIGHT", "num_chars", out n, out var fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        if (n < 0)
        {
            return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.Domain("RIGHT", "num_chars is negative"));
        }

        n = Math.Min(n, s.Length);
        // Takes the last n characters after clamping, e.g. RIGHT("hello", 3) yields "llo".
        return EngineResult<Value>.Ok(Value.Text(s[(s.Length - n)..]));
    }

    /// <summary>
    /// start is 1-based. MID("hello", 2, 3) yields "ell". MID("hello", 4, 10) takes min(10, 2) = 2
    /// characters, yielding "lo". A start past the end yields an empty string.
    /// </summary>
    private static EngineResult<Value> Mid(IReadOnlyList<Value> args)
    {
        var s = SpreadsheetValues.AsText(args[0]);
        if (!SpreadsheetValues.TryInt(args[1], "MID", "start", out var start, out var fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        if (!SpreadsheetValues.TryInt(args[2], "MID", "num_chars", out var n, out fail))
        {
            return EngineResult<Value>.Fail(fail);
        }

        if (start < 1)
        {
            return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.Domain("MID", "start must be >= 1"));
        }

        if (n < 0)
        {
            return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.Domain("MID", "num_chars is negative"));
        }

        var i = start - 1;
        if (i >= s.Length)
        {
            return EngineResult<Value>.Ok(Value.Text(string.Empty));
        }

        var take = Math.Min(n, s.Length - i);
        return EngineResult<Value>.Ok(Value.Text(s.Substring(i, take)));
    }

    /// <summary>
    /// All arguments are flattened and blank cells skipped; every other cell is appended as text in
    /// order.
    /// </summary>
    private static EngineResult<Value> Concat(IReadOnlyList<Value> args)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var v in SpreadsheetValues.FlattenAll(args))
        {
            if (!SpreadsheetValues.IsBlank(v))
            {
                sb.Append(SpreadsheetValues.AsText(v));
            }
        }

        return EngineResult<Value>.Ok(Value.Text(sb.ToString()));
    }

    /// <summary>
    /// Splits on the space character only and drops empty pieces, so "  a   b " becomes "a b"; tabs
    /// and other whitespace are kept.
    /// </summary>
    private static EngineResult<Value> Trim(IReadOnlyList<Value> args)
    {
        var trimmed = SpreadsheetValues.AsText(args[0]).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return EngineResult<Value>.Ok(Value.Text(string.Join(' ', trimmed)));
    }

    /// <summary>
    /// Invariant-culture casing, so the result does not depend on the current culture.
    /// </summary>
    private static EngineResult<Value> Upper(IReadOnlyList<Value> args)
        => EngineResult<Value>.Ok(Value.Text(SpreadsheetValues.AsText(args[0]).ToUpperInvariant()));

    private static EngineResult<Value> Lower(IReadOnlyList<Value> args)
        => EngineResult<Value>.Ok(Value.Text(SpreadsheetValues.AsText(args[0]).ToLowerInvariant()));

    // --------------------------------------------------------------------------
    // Regression — Excel 2-arg INTERCEPT/SLOPE/RSQ/CORREL, routed to the engine's
    // bivariate regression functions through the FunctionDispatcher. Excel takes
    // known_ys first; the engine's reg_lin_ab takes x first.

    /// <summary>Pearson product-moment correlation, <c>CORREL(known_ys, known_xs)</c>.</summary>
    private EngineResult<Value> Correl(IReadOnlyList<Value> args)
        => InvokeLeibniz("correlation", AsNumericBag(args[0]), AsNumericBag(args[1]));

    /// <summary>Coefficient of determination, <c>RSQ(known_ys, known_xs)</c>.</summary>
    private EngineResult<Value> Rsq(IReadOnlyList<Value> args)
        => InvokeLeibniz("r_squared", AsNumericBag(args[0]), AsNumericBag(args[1]));

    /// <summary>Fitted slope, <c>SLOPE(known_ys, known_xs)</c>.</summary>
    private EngineResult<Value> Slope(IReadOnlyList<Value> args)
        => RegressionCoefficient("SLOPE", args[0], args[1], coefficientIndex: 0);

    /// <summary>Fitted intercept, <c>INTERCEPT(known_ys, known_xs)</c>.</summary>
    private EngineResult<Value> Intercept(IReadOnlyList<Value> args)
        => RegressionCoefficient("INTERCEPT", args[0], args[1], coefficientIndex: 1);

    /// <summary>
    /// Resolves a <c>reg_lin_ab</c> bag coefficient (slope=0, intercept=1) with Excel's
    /// known_ys-first argument order.
    /// </summary>
    private EngineResult<Value> RegressionCoefficient(string fn, Value yArg, Value xArg, int coefficientIndex)
    {
        // reg_lin_ab(x, y): engine arg order is known_xs first, known_ys second.
        var r = InvokeLeibniz("reg_lin_ab", AsNumericBag(xArg), AsNumericBag(yArg));
        // A dispatcher failure, including an unavailable function, is passed back unchanged.
        if (!r.IsSuccess)
        {
            return r;
        }

        // The coefficient bag is expected to hold the slope at index 0 and the intercept at index
        // 1; a non-bag or shorter result becomes a domain error.
        if (r.Value.Kind != ValueKind.Bag || r.Value.AsBag.Count <= coefficientIndex)
        {
            return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.Domain(fn, "regression produced no coefficient"));
        }

        return EngineResult<Value>.Ok(r.Value.AsBag[coefficientIndex]);
    }

    /// <summary>
    /// Invokes a named engine function on an argument pair through the dispatcher and
    /// hands back its value.
    /// </summary>
    private EngineResult<Value> InvokeLeibniz(string name, Value a, Value b)
    {
        // Runs with default numeric options and no cancellation; a false return means the
        // dispatcher does not know the name.
        if (_leibniz.TryInvoke(name, new[] { a, b }, NumericEvalOptions.Default, CancellationToken.None, out var r))
        {
            return r;
        }

        return EngineResult<Value>.Fail(SpreadsheetFunctionErrors.Domain(name, "engine function is unavailable"));
    }

    /// <summary>
    /// Collects only the numeric cells of a range into a single bag, preserving cell
    /// order and dropping all other cells — Excel's <c>CORREL / SLOPE / INTERCEPT /
    /// RSQ</c> statistical-pair view.
    /// </summary>
    private static Value AsNumericBag(Value arg)
    {
        // Each argument is filtered on its own, so the two bags pair values by their position
        // among the kept numeric cells.
        var kept = new List<Value>();
        foreach (var cell in SpreadsheetValues.Flatten(arg))
        {
            if (SpreadsheetValues.IsNumeric(cell))
            {
                kept.Add(cell);
            }
        }

        return Value.Bag(kept);
    }

    /// <summary>
    /// Excel <c>QUARTILE.INC</c>/<c>PERCENTILE.INC</c> linear interpolation over a
    /// sorted list (decimal — no floating-point in the position computation).
    /// <c>percent</c> is in 0..100. A single value yields itself.
    /// </summary>
    private static decimal PercentileExact(List<decimal> sorted, int percent)
    {
        // Expects a sorted, non-empty list; the callers reject empty input before calling.
        var n = sorted.Count;
        if (n == 1)
        {
            return sorted[0];
        }

        // pos = (n − 1) × percent / 100. For sorted [1, 2, 3, 4] and percent 25, pos = 0.75, so
        // the result is 1 + 0.75 × (2 − 1) = 1.75; percent 50 gives pos 1.5 and result 2.5.
        var pos = (decimal)(n - 1) * ((decimal)percent / 100m);
        var lo = (int)Math.Floor(pos);
        var hi = (int)Math.Ceiling(pos);
        if (lo == hi)
        {
            return sorted[lo];
        }

        var frac = pos - lo;
        return sorted[lo] + (frac * (sorted[hi] - sorted[lo]));
    }
}
