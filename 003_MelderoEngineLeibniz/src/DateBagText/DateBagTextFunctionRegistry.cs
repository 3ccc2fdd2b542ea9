/*
 * Maps names of the bag, missing-value, text and date functions to their bodies, and runs a body
 * only after checking how many arguments it got. The constructor fills one ordinal, case-sensitive
 * dictionary through Add, and nothing changes it afterwards. TryGet and Enumerate expose only the
 * descriptors. TryInvoke separates an unknown name (returns false) from a known name called with
 * the wrong number of arguments (returns true with a failed result).
 */
using System.Runtime.CompilerServices;

namespace Meldero.Engine.Leibniz.DateBagText;

/// <summary>
/// Internal delegate for date/time, bag, and text function bodies; receives the
/// call arguments as <see cref="Value"/> instances.
/// </summary>
internal delegate EngineResult<Value> DateBagTextFunction(IReadOnlyList<Value> args);

/// <summary>
/// Category names for date/time, bag, and text functions.
/// </summary>
internal static class DateBagTextOps
{
    /// <summary>
    /// These strings end up as the category of each FunctionDescriptor, so renaming one changes
    /// what Enumerate reports for every function in that group.
    /// </summary>
    public const string Date = "date.date";
    public const string Duration = "date.duration";
    public const string BusinessDay = "date.businessday";
    public const string Bag = "bag.aggregate";
    public const string BagElementWise = "bag.elementwise";
    public const string BagQuery = "bag.query";
    public const string BagShape = "bag.shape";
    public const string BagConversion = "bag.conversion";
    public const string Text = "text";
    public const string Missing = "missing";
}

/// <summary>
/// Registry of the date, bag and text functions; resolves a name to its body and runs it
/// after the arity check.
/// </summary>
public sealed class DateBagTextFunctionRegistry : IFunctionRegistry
{
    /// <summary>Names are matched ordinally (case-sensitive).</summary>
    private readonly Dictionary<string, DateBagTextFunctionEntry> _entries = new(StringComparer.Ordinal);

    /// <summary>
    /// Each registration gives a fixed arity, since every min equals its max; registering a name
    /// twice makes Add throw, so construction itself fails.
    /// </summary>
    public DateBagTextFunctionRegistry()
    {
        // Query functions: positional and named lookup, a three-argument slice, length, and first
        // and last element.
        Add("bag_at", 2, 2, DateBagTextOps.BagQuery, BagOps.BagAt);
        Add("bag_named", 2, 2, DateBagTextOps.BagQuery, BagOps.BagNamed);
        Add("bag_slice", 3, 3, DateBagTextOps.BagQuery, BagOps.BagSlice);
        Add("bag_length", 1, 1, DateBagTextOps.BagQuery, BagOps.BagLength);
        Add("bag_first", 1, 1, DateBagTextOps.BagQuery, BagOps.BagFirst);
        Add("bag_last", 1, 1, DateBagTextOps.BagQuery, BagOps.BagLast);

        // Aggregates that reduce one bag to a single value, including the sample (_s) and
        // population (_p) standard deviations.
        Add("bag_sum", 1, 1, DateBagTextOps.Bag, BagOps.BagSum);
        Add("bag_product", 1, 1, DateBagTextOps.Bag, BagOps.BagProduct);
        Add("bag_mean", 1, 1, DateBagTextOps.Bag, BagOps.BagMean);
        Add("bag_min", 1, 1, DateBagTextOps.Bag, BagOps.BagMin);
        Add("bag_max", 1, 1, DateBagTextOps.Bag, BagOps.BagMax);
        Add("bag_median", 1, 1, DateBagTextOps.Bag, BagOps.BagMedian);
        Add("bag_mode", 1, 1, DateBagTextOps.Bag, BagOps.BagMode);
        Add("bag_stddev_s", 1, 1, DateBagTextOps.Bag, BagOps.BagStddevS);
        Add("bag_stddev_p", 1, 1, DateBagTextOps.Bag, BagOps.BagStddevP);

        // Element-wise operations: one unary negation and four two-operand arithmetic functions.
        Add("bag_negate", 1, 1, DateBagTextOps.BagElementWise, BagOps.BagNegate);
        Add("bag_add", 2, 2, DateBagTextOps.BagElementWise, BagOps.BagAdd);
        Add("bag_sub", 2, 2, DateBagTextOps.BagElementWise, BagOps.BagSub);
        Add("bag_multiply", 2, 2, DateBagTextOps.BagElementWise, BagOps.BagMultiply);
        Add("bag_divide", 2, 2, DateBagTextOps.BagElementWise, BagOps.BagDivide);

        // Shape and conversion functions; bag_similar is the only one here that takes two bags.
        Add("bag_reverse", 1, 1, DateBagTextOps.BagShape, BagOps.BagReverse);
        Add("bag_distinct", 1, 1, DateBagTextOps.BagShape, BagOps.BagDistinct);
        Add("bag_sort", 1, 1, DateBagTextOps.BagShape, BagOps.BagSort);
        Add("bag_similar", 2, 2, DateBagTextOps.BagShape, BagOps.BagSimilar);
        Add("bag_as_list", 1, 1, DateBagTextOps.BagConversion, BagOps.BagAsList);

        // Missing-value checks, text comparison and date or time formatting, placed under three
        // different categories.
        Add("is_missing", 1, 1, DateBagTextOps.Missing, TextBoolOps.IsMissing);
        Add("count_present", 1, 1, DateBagTextOps.Missing, TextBoolOps.CountPresent);
        Add("text_equal", 2, 2, DateBagTextOps.Text, TextBoolOps.TextEqual);
        Add("date_iso", 1, 1, DateBagTextOps.Date, TextBoolOps.DateIso);
        Add("date_time_str", 1, 1, DateBagTextOps.Date, TextBoolOps.DateTimeStr);
        Add("time_str", 1, 1, DateBagTextOps.Date, TextBoolOps.TimeStr);
    }

    public bool TryGet(string name, out FunctionDescriptor desc)
    {
        ArgumentNullException.ThrowIfNull(name);
        var found = _entries.TryGetValue(name, out var entry);
        // When the lookup fails, desc is set to null despite its non-nullable type, so callers
        // must check the return value before reading desc.
        desc = found ? entry!.Descriptor : null!;
        return found;
    }

    public IEnumerable<FunctionDescriptor> Enumerate() => _entries.Values.Select(e => e.Descriptor);

    /// <summary>
    /// False when the name is not one of these functions; a wrong argument count is a failed
    /// result (E7001).
    /// </summary>
    public bool TryInvoke(string name, IReadOnlyList<Value> args, out EngineResult<Value> result)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(args);
        // An unknown name gives a default result and false, which leaves the name free for another
        // registry to handle.
        if (!_entries.TryGetValue(name, out var entry))
        {
            result = default;
            return false;
        }
        var desc = entry.Descriptor;
        // A body runs only when the count is inside its arity, so bodies can index args directly.
        // For example, bag_slice called with 2 arguments fails with "bag_slice takes 3..3 args,
        // got 2".
        result = args.Count < desc.MinArity || args.Count > desc.MaxArity
            ? EngineResult<Value>.Fail(DateBagTextErrors.Dimension($"{name} takes {desc.MinArity}..{desc.MaxArity} args, got {args.Count}"))
            : entry.Body(args);
        return true;
    }

    /// <summary>
    /// Dictionary.Add throws ArgumentException on a duplicate key, which rejects a name registered
    /// twice.
    /// </summary>
    private void Add(string name, int minArity, int maxArity, string category, DateBagTextFunction body) =>
        _entries.Add(name, new DateBagTextFunctionEntry(new FunctionDescriptor(name, minArity, maxArity, category), body));
}
