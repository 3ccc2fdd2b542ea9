/*
 * Implements the random builtins on top of MathNet.Numerics MersenneTwister generators kept in a
 * dictionary keyed by sequence id. Sequence 0 is the default. random can draw from sequences 1 to
 * 9, and setseed can replace any of them; every other draw uses sequence 0. Each generator is
 * created lazily from a fixed seed per sequence, so a fresh surface always repeats the same
 * streams until setseed replaces one. Arguments are validated outside the lock, and generator
 * lookup, creation and sampling all happen while holding _gate.
 */
using MathNet.Numerics.Distributions;
using MathNet.Numerics.Random;

namespace Meldero.Engine.Leibniz.Numeric;

/// <summary>
/// The Numeric-domain random surface — builtins <c>random</c>, <c>randint</c>,
/// <c>randnorm</c>, <c>randbin</c>, <c>randlist</c>, <c>randsamp</c>, <c>setseed</c>.
/// Draws come from per-sequence MersenneTwister generators with deterministic
/// default seeds; all generator creation and draws are serialised through one gate.
/// </summary>
internal sealed class RandomSurface
{
    /// <summary>
    /// Used as the operation name in sequence-id errors.
    /// </summary>
    public const string Category = "random";

    /// <summary>
    /// TryReadSeqId only accepts 1..9 from callers, so sequence 0 is reached only by omitting the
    /// id.
    /// </summary>
    private const int DefaultSeqId = 0;

    /// <summary>
    /// Guards both _generators and every draw. This is why the generators are built with threadSafe
    /// set to false.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<int, MersenneTwister> _generators = new();

    /// <summary>
    /// Gives each sequence its own fixed starting seed, one apart per id; unchecked makes overflow
    /// wrap instead of throwing.
    /// </summary>
    private static int DefaultSeedFor(int seqId) => unchecked(0x5EED0000 + seqId);

    /// <summary>
    /// Does no locking itself, so every caller must already hold _gate.
    /// </summary>
    private MersenneTwister GetGenerator(int seqId)
    {
        if (!_generators.TryGetValue(seqId, out var generator))
        {
            generator = new MersenneTwister(DefaultSeedFor(seqId), threadSafe: false);
            _generators[seqId] = generator;
        }
        return generator;
    }

    /// <summary>
    /// Returns a double from [0, 1) converted to decimal, drawn from sequence 0 or from the
    /// sequence given as the optional argument.
    /// </summary>
    public EngineResult<Value> Random(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        if (!TryReadSeqId(args, argIndex: 0, out var seqId, out var seqError))
        {
            return EngineResult<Value>.Fail(seqError!);
        }
        lock (_gate)
        {
            return EngineResult<Value>.Ok(
                Value.Decimal((decimal)GetGenerator(seqId).NextDouble()));
        }
    }

    public EngineResult<Value> RandInt(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        if (!NumericValues.TryToInteger(args[0], out var lo)
            || !NumericValues.TryToInteger(args[1], out var hi))
        {
            return EngineResult<Value>.Fail(
                NumericErrors.Domain("randint", "non-integer bound"));
        }
        // Both bounds are inclusive, and equal bounds are allowed, so randint(5, 5) always yields
        // 5.
        if (lo > hi)
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain(
                "randint", $"lo {lo} > hi {hi}"));
        }

        var count = 1;
        // With a third argument the result is a bag, even for a count of one or zero. Without it
        // the result is a single scalar.
        var batch = args.Count == 3;
        if (batch)
        {
            if (!NumericValues.TryToInteger(args[2], out var n)
                || n.Sign < 0 || n > int.MaxValue)
            {
                return EngineResult<Value>.Fail(
                    NumericErrors.Domain("randint", "invalid count"));
            }
            count = (int)n;
        }

        lock (_gate)
        {
            var gen = GetGenerator(DefaultSeqId);
            var values = new List<Value>(count);
            for (var i = 0; i < count; i++)
            {
                // FromBigInteger keeps results beyond the decimal range as BigInteger values.
                values.Add(NumericValues.FromBigInteger(NextInclusive(gen, lo, hi)));
            }
            return EngineResult<Value>.Ok(batch ? Value.Bag(values) : values[0]);
        }
    }

    /// <summary>
    /// Gaussian sampling via MathNet.Numerics' Normal distribution, taking sigma
    /// then mean; samples run on the deterministic MersenneTwister stream.
    /// </summary>
    public EngineResult<Value> RandNorm(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        // Arguments arrive as sigma then mean, while the Normal constructor takes the mean first.
        var sigma = NumericValues.ToDouble(args[0]);
        var mean = NumericValues.ToDouble(args[1]);
        if (sigma < 0)
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain(
                "randnorm", $"sigma {sigma} < 0"));
        }

        var count = 1;
        var batch = args.Count == 3;
        if (batch)
        {
            if (!NumericValues.TryToInteger(args[2], out var n)
                || n.Sign < 0 || n > int.MaxValue)
            {
                return EngineResult<Value>.Fail(
                    NumericErrors.Domain("randnorm", "invalid count"));
            }
        }
        if (batch)
        {
            // Runs only after the check above, so args[2] is a whole number between 0 and
            // int.MaxValue.
            count = (int)NumericValues.ToDouble(args[2]);
        }

        lock (_gate)
        {
            var distribution = new Normal(mean, sigma, GetGenerator(DefaultSeqId));
            var values = new List<Value>(count);
            for (var i = 0; i < count; i++)
            {
                // If any sample fails the FromDouble conversion, the whole call returns that
                // failure and discards the samples already drawn.
                var sample = NumericValues.FromDouble(distribution.Sample(), "randnorm");
                if (!sample.IsSuccess)
                {
                    return sample;
                }
                values.Add(sample.Value!);
            }
            return EngineResult<Value>.Ok(batch ? Value.Bag(values) : values[0]);
        }
    }

    /// <summary>
    /// Each sample is the number of successes in n trials with probability p, so it lies between 0
    /// and n.
    /// </summary>
    public EngineResult<Value> RandBin(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        if (!NumericValues.TryToInteger(args[0], out var n) || n.Sign < 0
            || n > int.MaxValue)
        {
            return EngineResult<Value>.Fail(
                NumericErrors.Domain("randbin", "invalid trial count"));
        }
        var p = NumericValues.ToDouble(args[1]);
        if (p < 0 || p > 1)
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain(
                "randbin", $"p {p} outside [0, 1]"));
        }

        var count = 1;
        var batch = args.Count == 3;
        if (batch)
        {
            if (!NumericValues.TryToInteger(args[2], out var samples) || samples.Sign < 0
                || samples > int.MaxValue)
            {
                return EngineResult<Value>.Fail(
                    NumericErrors.Domain("randbin", "invalid sample count"));
            }
            count = (int)samples;
        }
        lock (_gate)
        {
            var distribution = new Binomial(p, (int)n, GetGenerator(DefaultSeqId));
            var values = new List<Value>(count);
            for (var i = 0; i < count; i++)
            {
                values.Add(Value.Decimal((decimal)distribution.Sample()));
            }
            return EngineResult<Value>.Ok(batch ? Value.Bag(values) : values[0]);
        }
    }

    /// <summary>
    /// Always returns a bag. With a list argument it picks elements uniformly with replacement;
    /// otherwise it draws doubles from [0, 1).
    /// </summary>
    public EngineResult<Value> RandList(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        if (!NumericValues.TryToInteger(args[0], out var count)
            || count.Sign < 0 || count > int.MaxValue)
        {
            return EngineResult<Value>.Fail(
                NumericErrors.Domain("randlist", "invalid count"));
        }
        var n = (int)count;
        lock (_gate)
        {
            var gen = GetGenerator(DefaultSeqId);
            var values = new List<Value>(n);
            if (args.Count == 2)
            {
                if (args[1].Kind != ValueKind.Bag)
                {
                    return EngineResult<Value>.Fail(
                        NumericErrors.Domain("randlist", "source is not a list"));
                }
                var source = args[1].AsBag;
                if (source.Count == 0)
                {
                    return EngineResult<Value>.Fail(
                        NumericErrors.Domain("randlist", "empty source list"));
                }
                for (var i = 0; i < n; i++)
                {
                    // Each index comes from Next(count), so it is always within range of the
                    // non-empty source.
                    values.Add(source[gen.Next(source.Count)]);
                }
            }
            else
            {
                for (var i = 0; i < n; i++)
                {
                    values.Add(Value.Decimal((decimal)gen.NextDouble()));
                }
            }
            return EngineResult<Value>.Ok(Value.Bag(values));
        }
    }

    public EngineResult<Value> RandSamp(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        if (args[0].Kind != ValueKind.Bag)
        {
            return EngineResult<Value>.Fail(
                NumericErrors.Domain("randsamp", "source is not a list"));
        }
        var source = args[0].AsBag;
        if (!NumericValues.TryToInteger(args[1], out var count)
            || count.Sign < 0 || count > int.MaxValue)
        {
            return EngineResult<Value>.Fail(
                NumericErrors.Domain("randsamp", "invalid sample size"));
        }
        var n = (int)count;
        var replace = false;
        if (args.Count == 3)
        {
            if (args[2].Kind != ValueKind.Bool)
            {
                return EngineResult<Value>.Fail(
                    NumericErrors.Domain("randsamp", "replace flag is not a Bool"));
            }
            replace = args[2].AsBool;
        }
        // Without replacement the sample cannot be larger than the source; for example, drawing 5
        // from a 3-item list fails here.
        if (!replace && n > source.Count)
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain(
                "randsamp", $"cannot draw {n} without replacement from {source.Count}"));
        }

        lock (_gate)
        {
            var gen = GetGenerator(DefaultSeqId);
            var values = new List<Value>(n);
            if (replace)
            {
                for (var i = 0; i < n; i++)
                {
                    values.Add(source[gen.Next(source.Count)]);
                }
            }
            else
            {
                // Works on a copy, so the caller's list is untouched. Each pick moves the last
                // item into the taken slot and drops the tail, so no element can be drawn twice;
                // for example, taking index 1 from [a, b, c, d] leaves [a, d, c].
                var pool = new List<Value>(source);
                for (var i = 0; i < n; i++)
                {
                    var idx = gen.Next(pool.Count);
                    values.Add(pool[idx]);
                    pool[idx] = pool[^1];
                    pool.RemoveAt(pool.Count - 1);
                }
            }
            return EngineResult<Value>.Ok(Value.Bag(values));
        }
    }

    /// <summary>
    /// With one argument this reseeds sequence 0. A second argument selects a sequence from 1 to 9.
    /// </summary>
    public EngineResult<Value> SetSeed(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        if (!NumericValues.TryToInteger(args[0], out var seed))
        {
            return EngineResult<Value>.Fail(
                NumericErrors.Domain("setseed", "non-integer seed"));
        }
        var seqId = 0;
        if (args.Count == 2)
        {
            if (!TryReadSeqId(args, argIndex: 1, out seqId, out var seqError))
            {
                return EngineResult<Value>.Fail(seqError!);
            }
        }
        // Keeps the low 32 bits of the seed, so -1 and 4294967295 both become the int seed -1.
        var effectiveSeed = (int)(uint)(seed & uint.MaxValue);
        lock (_gate)
        {
            // Replaces the generator outright, so the next draw on that sequence starts over from
            // the new seed.
            _generators[seqId] = new MersenneTwister(effectiveSeed, threadSafe: false);
        }
        // Returns the seed as given, not the truncated value actually used.
        return EngineResult<Value>.Ok(NumericValues.FromBigInteger(seed));
    }

    /// <summary>
    /// A missing argument is not an error and selects sequence 0; a present one must be an integer
    /// from 1 to 9.
    /// </summary>
    private static bool TryReadSeqId(
        IReadOnlyList<Value> args, int argIndex, out int seqId, out EngineError? err)
    {
        seqId = DefaultSeqId;
        if (args.Count <= argIndex)
        {
            err = null;
            return true;
        }
        if (!NumericValues.TryToInteger(args[argIndex], out var id) || id < 1 || id > 9)
        {
            err = NumericErrors.Domain(
                Category, $"seq_id must be in 1..9, got {NumericValues.Describe(args[argIndex])}");
            return false;
        }
        seqId = (int)id;
        err = null;
        return true;
    }

    /// <summary>
    /// Uniform BigInteger draw in [lo, hi] via byte-by-byte sampling with
    /// rejection (MersenneTwister.Next is int32-only). Spans ≤ 2 147 483 647 take
    /// the one-draw fast path.
    /// </summary>
    private static System.Numerics.BigInteger NextInclusive(
        MersenneTwister gen, System.Numerics.BigInteger lo, System.Numerics.BigInteger hi)
    {
        // With span at most int.MaxValue, Next(span) gives a value in [0, span); for example, lo 1
        // and hi 6 give a span of 6 and results from 1 to 6.
        var span = hi - lo + System.Numerics.BigInteger.One;
        if (span <= int.MaxValue)
        {
            return lo + gen.Next((int)span);
        }
        // Larger spans are filled one random byte at a time up to the span's unsigned byte length;
        // for example, a span of 2^31 uses 4 bytes.
        var bytes = span.GetByteCount(isUnsigned: true);
        System.Numerics.BigInteger draw;
        do
        {
            var buffer = new byte[bytes + 1];
            for (var i = 0; i < bytes; i++)
            {
                buffer[i] = (byte)gen.Next(256);
            }
            // Clear the sign bit so the little-endian value reads as unsigned.
            buffer[bytes] = 0;
            // Any draw at or above span is rejected and redrawn, which keeps the result uniform
            // over [0, span).
            draw = new System.Numerics.BigInteger(buffer);
        }
        while (draw >= span);
        return lo + draw;
    }
}
