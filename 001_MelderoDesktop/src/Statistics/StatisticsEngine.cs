using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Statistics;

namespace Meldero.Desktop.Statistics;

/// <summary>The outcome of one statistics call: the value, or the engine's error as text.</summary>
public readonly record struct StatInvoke(bool Success, Value Value, string? Error);

/// <summary>
/// The desktop's door to Leibniz's statistics functions (<c>mean</c>, <c>reg_*</c>, <c>&lt;dist&gt;_cdf</c>,
/// <c>t_test_1samp</c>, <c>ci_t_1samp</c> …): a call by name over the function registry.
/// </summary>
public sealed class StatisticsEngine
{
    private readonly StatisticsFunctionRegistry _registry = new();

    public StatInvoke Invoke(string name, List<Value> args)
    {
        if (!_registry.TryInvoke(name, args, out var result))
            return new StatInvoke(false, default, $"unknown statistics function {name}");
        if (result.IsSuccess)
            return new StatInvoke(true, result.Value, null);
        var error = result.Error!;
        // The slots carry the reason ("sigma must be > 0", "needs at least 2 values"); the code names the kind.
        var detail = error.Slots.TryGetValue("input", out var input) ? input
            : error.Slots.TryGetValue("detail", out var d) ? d : null;
        return new StatInvoke(false, default, detail is null ? error.Code : $"{error.Code}: {detail}");
    }

    public static Value Number(decimal value) => Value.Decimal(value);

    /// <summary>A list of numbers as the bag the statistics functions read.</summary>
    public static Value List(IEnumerable<decimal> values) => Value.Bag(values.Select(Number).ToList());
}
