/*
 * Builds a table of named numeric functions when the registry is constructed, with each name
 * mapped to a descriptor (arity and category) and the delegate that computes it. TryGet and
 * Enumerate expose only the descriptors. TryInvoke looks a name up, rejects calls with the wrong
 * argument count as dimension errors, and only then runs the body. Lookups are case-sensitive, so
 * each upper-case or alternate spelling is registered as its own entry. The random functions are
 * bound to one RandomSurface owned by the registry, so their generator state persists across calls
 * made through the same registry.
 */
namespace Meldero.Engine.Leibniz.Numeric;

/// <summary>
/// Numeric knowledge domain — registers the named numeric functions (elementary,
/// trigonometric, logarithmic, angle conversions, number theory, complex, vector)
/// and the random surface, each with its arity and category. Arity violations are
/// reported as dimension errors.
/// </summary>
public sealed class NumericFunctionRegistry : IFunctionRegistry
{
    /// <summary>
    /// Ordinal keys make "sqrt" and "SQRT" distinct entries. The table is filled once in the
    /// constructor and never changed afterwards.
    /// </summary>
    private readonly Dictionary<string, NumericFunctionEntry> _entries;
    /// <summary>
    /// The registry holds a single RandomSurface, so a setseed call affects the draws made by later
    /// random calls through this same registry.
    /// </summary>
    private readonly RandomSurface _random;

    public NumericFunctionRegistry()
    {
        // The RegisterRandom delegates bind to this instance, so it must be created before
        // RegisterAll runs.
        _random = new RandomSurface();
        _entries = new Dictionary<string, NumericFunctionEntry>(StringComparer.Ordinal);
        RegisterAll();
    }

    /// <summary>
    /// On a miss, desc is null, so callers must check the return value before reading it.
    /// </summary>
    public bool TryGet(string name, out FunctionDescriptor desc)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (_entries.TryGetValue(name, out var entry))
        {
            desc = entry.Descriptor;
            return true;
        }
        desc = null!;
        return false;
    }

    /// <summary>
    /// Each alias appears as its own descriptor; for example, both sqrt and SQRT are listed, each
    /// with its own name.
    /// </summary>
    public IEnumerable<FunctionDescriptor> Enumerate() =>
        _entries.Values.Select(static e => e.Descriptor);

    /// <summary>
    /// Invokes a numeric function after arity validation. Returns false if the name is
    /// not a registered function surface.
    /// </summary>
    public bool TryInvoke(string name, IReadOnlyList<Value> args, NumericEvalOptions options,
        out EngineResult<Value> result)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(options);
        // Returning false, instead of a failed result, separates "not a numeric function" from "a
        // numeric function that failed".
        if (!_entries.TryGetValue(name, out var entry))
        {
            result = default;
            return false;
        }

        var desc = entry.Descriptor;
        // Bodies are only reached with a count inside the declared range, so they can index args
        // without their own bounds checks. For example, min with no arguments yields "min takes
        // 1..n argument(s), got 0", and the method still returns true because the name was
        // recognised.
        if (args.Count < desc.MinArity || args.Count > desc.MaxArity)
        {
            result = EngineResult<Value>.Fail(NumericErrors.Dimension(
                $"{name} takes {ArityText(desc)} argument(s), got {args.Count}"));
            return true;
        }
        result = entry.Body(args, options);
        return true;
    }

    /// <summary>
    /// Produces "2" for (2, 2), "1..2" for (1, 2), and "1..n" when the maximum is int.MaxValue,
    /// using invariant-culture digits.
    /// </summary>
    private static string ArityText(FunctionDescriptor d) =>
        d.MinArity == d.MaxArity
            ? d.MinArity.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : $"{d.MinArity}..{(d.MaxArity == int.MaxValue ? "n" : d.MaxArity.ToString(System.Globalization.CultureInfo.InvariantCulture))}";

    /// <summary>
    /// A name registered twice throws, so any collision between the registration groups fails while
    /// the constructor is running.
    /// </summary>
    private void Add(string name, int minArity, int maxArity, string category, NumericFunction body)
    {
        if (_entries.ContainsKey(name))
        {
            throw new InvalidOperationException($"Numeric function '{name}' is already registered.");
        }
        _entries[name] = new NumericFunctionEntry(
            new FunctionDescriptor(name, minArity, maxArity, category), body);
    }

    /// <summary>
    /// Every alias shares one body and arity but gets its own descriptor carrying its own name.
    /// </summary>
    private void AddAliases(int minArity, int maxArity, string category, NumericFunction body,
        params string[] names)
    {
        foreach (var n in names)
        {
            Add(n, minArity, maxArity, category, body);
        }
    }

    private void RegisterAll()
    {
        RegisterElementary();
        RegisterTrig();
        RegisterLogExp();
        RegisterAngleConversions();
        RegisterNumberTheory();
        RegisterComplex();
        RegisterVectors();
        RegisterRandom();
    }

    private void RegisterElementary()
    {
        AddAliases(1, 1, "elementary", Elementary.Sqrt, "sqrt", "SQRT");
        Add("cbrt", 1, 1, "elementary", Elementary.Cbrt);
        Add("nthroot", 2, 2, "elementary", Elementary.NthRoot);
        Add("square", 1, 1, "elementary", Elementary.Square);
        Add("cube", 1, 1, "elementary", Elementary.Cube);
        AddAliases(1, 1, "elementary", Elementary.Reciprocal, "reciprocal");
        Add("pow", 2, 2, "elementary", Elementary.Pow);
        AddAliases(1, 1, "elementary", Elementary.Abs, "abs", "ABS");
        AddAliases(1, 1, "elementary", Elementary.Sign, "sign", "SGN");
        AddAliases(1, 1, "elementary", Elementary.Floor, "floor", "FLOOR");
        AddAliases(1, 1, "elementary", Elementary.Ceil, "ceil", "CEIL");
        // round accepts an optional second argument, so its arity is 1..2.
        AddAliases(1, 2, "elementary", Elementary.Round, "round", "ROUND");
        Add("rndfix", 2, 2, "elementary", Elementary.RndFix);
        Add("trunc", 1, 1, "elementary", Elementary.Trunc);
        Add("frac", 1, 1, "elementary", Elementary.Frac);
        AddAliases(1, 1, "elementary", Elementary.Factorial, "factorial");
        Add("doublefactorial", 1, 1, "elementary", Elementary.DoubleFactorial);
        Add("clamp", 3, 3, "elementary", Elementary.Clamp);
        Add("lerp", 3, 3, "elementary", Elementary.Lerp);
        // An int.MaxValue upper bound means any number of arguments from one up, shown as "n" in
        // arity errors.
        Add("min", 1, int.MaxValue, "elementary", Elementary.Min);
        Add("max", 1, int.MaxValue, "elementary", Elementary.Max);
    }

    private void RegisterTrig()
    {
        Add("sin", 1, 1, "trig", Trig.Sin);
        Add("cos", 1, 1, "trig", Trig.Cos);
        Add("tan", 1, 1, "trig", Trig.Tan);
        Add("cot", 1, 1, "trig", Trig.Cot);
        Add("sec", 1, 1, "trig", Trig.Sec);
        AddAliases(1, 1, "trig", Trig.Csc, "csc", "cosec");
        Add("asin", 1, 1, "trig", Trig.Asin);
        Add("acos", 1, 1, "trig", Trig.Acos);
        Add("atan", 1, 1, "trig", Trig.Atan);
        Add("atan2", 2, 2, "trig", Trig.Atan2);
        Add("hypot", 2, 2, "trig", Trig.Hypot);
        Add("sinh", 1, 1, "trig", Trig.Sinh);
        Add("cosh", 1, 1, "trig", Trig.Cosh);
        Add("tanh", 1, 1, "trig", Trig.Tanh);
        Add("asinh", 1, 1, "trig", Trig.Asinh);
        Add("atanh", 1, 1, "trig", Trig.Atanh);
        Add("acosh", 1, 1, "trig", Trig.Acosh);
    }

    private void RegisterLogExp()
    {
        // log is base 10.
        AddAliases(1, 1, "logexp", LogExp.Log10, "log", "LOG");
        AddAliases(1, 1, "logexp", LogExp.Ln, "ln", "LN");
        AddAliases(2, 2, "logexp", LogExp.LogBase, "log_a", "logBase");
        AddAliases(1, 1, "logexp", LogExp.Exp, "exp", "EXP");
        Add("exp10", 1, 1, "logexp", LogExp.Exp10);
        Add("exp2", 1, 1, "logexp", LogExp.Exp2);
    }

    private void RegisterAngleConversions()
    {
        Add("deg2rad", 1, 1, "angleconv", AngleConversions.Deg2Rad);
        Add("rad2deg", 1, 1, "angleconv", AngleConversions.Rad2Deg);
        Add("deg2gra", 1, 1, "angleconv", AngleConversions.Deg2Gra);
        Add("gra2deg", 1, 1, "angleconv", AngleConversions.Gra2Deg);
        Add("rad2gra", 1, 1, "angleconv", AngleConversions.Rad2Gra);
        Add("gra2rad", 1, 1, "angleconv", AngleConversions.Gra2Rad);
        Add("dms2deg", 3, 3, "angleconv", AngleConversions.Dms2Deg);
        Add("deg2dms", 1, 1, "angleconv", AngleConversions.Deg2Dms);
        Add("pol", 2, 2, "angleconv", AngleConversions.Pol);
        Add("rec", 2, 2, "angleconv", AngleConversions.Rec);
    }

    private void RegisterNumberTheory()
    {
        // Because lookup is ordinal, only the exact spellings "P" and "C" are registered here, not
        // "p" or "c".
        AddAliases(2, 2, "numbertheory", NumberTheory.Npr, "nPr", "P");
        AddAliases(2, 2, "numbertheory", NumberTheory.Ncr, "nCr", "C");
        AddAliases(2, 2, "numbertheory", NumberTheory.Gcd, "gcd", "HCF");
        Add("lcm", 2, 2, "numbertheory", NumberTheory.Lcm);
        AddAliases(2, 2, "numbertheory", NumberTheory.Mod, "mod", "Rmdr");
        Add("mod_exp", 3, 3, "numbertheory", NumberTheory.ModExp);
        Add("quotrem", 2, 2, "numbertheory", NumberTheory.QuotRem);
        Add("primefactor", 1, 1, "numbertheory", NumberTheory.PrimeFactor);
        AddAliases(1, 2, "numbertheory", NumberTheory.ISimp, "isimp", "ISimp");
        Add("recurring_decimal_detect", 1, 1, "numbertheory",
            NumberTheory.RecurringDecimalDetect);
    }

    private void RegisterComplex()
    {
        Add("re", 1, 1, "complex", ComplexFunctions.Re);
        Add("im", 1, 1, "complex", ComplexFunctions.Im);
        Add("conj", 1, 1, "complex", ComplexFunctions.Conj);
        Add("arg", 1, 1, "complex", ComplexFunctions.Arg);
        Add("to_polar", 1, 1, "complex", ComplexFunctions.ToPolar);
        Add("to_rect", 1, 1, "complex", ComplexFunctions.ToRect);
    }

    private void RegisterVectors()
    {
        AddAliases(2, 2, "vector", Vectors.Dot, "dot", "DotP");
        AddAliases(2, 2, "vector", Vectors.Cross, "cross", "CrossP");
        Add("cross_2d", 2, 2, "vector", Vectors.Cross2d);
        // mag and norm share one path that dispatches on the first argument's kind.
        AddAliases(1, 2, "vector", MagnitudeDispatch, "mag", "norm", "Norm");
        AddAliases(1, 1, "vector", Vectors.Unit, "unit", "UnitV");
        AddAliases(2, 2, "vector", Vectors.AngleBetween, "angle_between", "Angle");
        Add("project", 2, 2, "vector", Vectors.Project);
        Add("triple_scalar", 3, 3, "vector", Vectors.TripleScalar);
        Add("triple_vector", 3, 3, "vector", Vectors.TripleVector);
    }

    /// <summary>
    /// Dispatches mag/norm on the first argument: a matrix goes to the matrix norm,
    /// a second (norm kind) argument is only accepted for matrices, a bag goes to the
    /// vector magnitude and anything else to the complex modulus.
    /// </summary>
    private static EngineResult<Value> MagnitudeDispatch(
        IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        // A matrix receives the full argument list, including the optional norm kind.
        if (args[0].Kind == ValueKind.Matrix)
        {
            return Matrices.MatrixOps.Norm(args);
        }
        // A second argument on anything other than a matrix is refused before any vector or
        // complex path runs.
        if (args.Count == 2)
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain(
                "norm", "norm kind argument is only valid for matrices"));
        }
        return args[0].Kind == ValueKind.Bag
            ? Vectors.Magnitude(args, options)
            : ComplexFunctions.Mag(args, options);
    }

    private void RegisterRandom()
    {
        // random takes an optional sequence id. randint, randnorm, randbin and randsamp take an
        // optional third argument, and randlist and setseed take an optional second.
        AddAliases(0, 1, "random", _random.Random, "random", "Ran#", "RAND");
        AddAliases(2, 3, "random", _random.RandInt, "randint", "RanInt#");
        AddAliases(2, 3, "random", _random.RandNorm, "randnorm", "RanNorm#");
        AddAliases(2, 3, "random", _random.RandBin, "randbin", "RanBin#");
        AddAliases(1, 2, "random", _random.RandList, "randlist", "RanList#");
        AddAliases(2, 3, "random", _random.RandSamp, "randsamp", "RanSamp#");
        Add("setseed", 1, 2, "random", _random.SetSeed);
    }
}
