/*
 * Each test calls a built-in by name through one shared FunctionDispatcher with default numeric
 * options, wrapping decimals and bags as Value and reading results back as doubles or typed
 * values. Tests that expect an error call TryInvoke directly and check the error code, because
 * Call would fail on them.
 */
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Financial;
using Meldero.Engine.Leibniz.Numeric;
using Xunit;

namespace Meldero.Tests.Leibniz;

public class BuiltInFunctionTests
{
    private static readonly FunctionDispatcher Dispatcher = new();

    /// <summary>
    /// Fails the test if the name does not resolve or the result carries an error, and uses the
    /// error code as the assertion message.
    /// </summary>
    private static Value Call(string name, params Value[] args)
    {
        Assert.True(Dispatcher.TryInvoke(name, args, NumericEvalOptions.Default, default, out var result));
        Assert.True(result.IsSuccess, result.Error?.Code);
        return result.Value;
    }

    private static Value N(decimal v) => Value.Decimal(v);

    private static Value Bag(params decimal[] items) => Value.Bag(items.Select(i => Value.Decimal(i)).ToArray());

    /// <summary>
    /// Any kind other than BigInteger or Rational is read as a decimal.
    /// </summary>
    private static double D(Value v) => v.Kind switch
    {
        ValueKind.BigInteger => (double)v.AsBigInteger,
        ValueKind.Rational => (double)v.AsRational,
        _ => (double)v.AsDecimal,
    };

    [Fact]
    public void Numeric_sqrt_and_sin_in_degrees()
    {
        Assert.Equal(4d, D(Call("sqrt", N(16))));
        // sin(30) = 0.5 shows that the default options read angles in degrees.
        Assert.Equal(0.5, D(Call("sin", N(30))), 12);
    }

    [Fact]
    public void Complex_acosh_of_minus_two_is_the_principal_value()
    {
        var z = Call("acosh", Value.Complex(new System.Numerics.Complex(-2, 0))).AsComplex;
        Assert.Equal(Math.Acosh(2), z.Real, 12);
        Assert.Equal(Math.PI, z.Imaginary, 12);
    }

    [Fact]
    public void Statistics_mean_and_linear_regression()
    {
        Assert.Equal(2.5, D(Call("mean", Bag(1, 2, 3, 4))), 12);
        var fit = Call("reg_lin_ab", Bag(1, 2, 3), Bag(3, 5, 7)).AsBag;
        // The points lie on y = 2x + 1, so the first element is 2 and the second is 1.
        Assert.Equal(2d, D(fit[0]), 9);
        Assert.Equal(1d, D(fit[1]), 9);
    }

    [Fact]
    public void Statistics_welch_test_and_interval_on_constant_bags()
    {
        var test = Call("t_test_2samp", Bag(1, 1, 1), Bag(2, 2, 2)).AsBag;
        Assert.Equal(ValueKind.Missing, test[2].Kind);
        var ci = Call("ci_t_2samp", Bag(1, 1, 1), Bag(2, 2, 2)).AsBag;
        // With no spread in either bag, the interval collapses to the difference of the means, 1 −
        // 2 = −1, at both ends.
        Assert.Equal((-1d, -1d), (D(ci[0]), D(ci[1])));
    }

    [Fact]
    public void Statistics_es_double_next_forecast_adds_the_trend()
    {
        var smoothed = Call("es_double", Bag(1, 2, 3, 4), N(0.5m)).AsBag;
        Assert.Equal(4.5, D(smoothed[1]), 12);
    }

    [Fact]
    public void Statistics_kendall_tau_of_a_long_identical_pair_is_one()
    {
        // 46342 × 46342 = 2,147,580,964, which is just above int.MaxValue, yet the result must
        // still be 1.
        var values = Bag(Enumerable.Range(0, 46342).Select(i => (decimal)i).ToArray());
        Assert.Equal(1d, D(Call("kendall_tau", values, values)), 12);
    }

    [Fact]
    public void BaseN_to_bin_and_bit_and()
    {
        Assert.Equal("1010", Call("to_bin", N(10)).AsText);
        // 1100 AND 1010 = 1000, which is 8.
        Assert.Equal(8m, Call("bit_and", N(12), N(10)).AsDecimal);
    }

    [Fact]
    public void DateBagText_median_and_iso_date()
    {
        // Sorted 1, 2, 4, 9 has an even count, so the median is (2 + 4) / 2 = 3.
        Assert.Equal(3m, Call("bag_median", Bag(9, 1, 4, 2)).AsDecimal);
        var date = Value.Date(new DateTimeOffset(2024, 2, 29, 10, 0, 0, TimeSpan.Zero));
        Assert.Equal("2024-02-29", Call("date_iso", date).AsText);
        var distinct = Call("bag_distinct", Value.Bag([Bag(1, 2), Bag(3), Bag(1, 2)])).AsBag;
        // The repeated inner bag [1, 2] is kept once, leaving inner bags of sizes 2 and 1 in
        // first-seen order.
        Assert.Equal(new[] { 2, 1 }, distinct.Select(b => b.AsBag.Count));
    }

    [Fact]
    public void Financial_payment_npv_irr_and_schedule()
    {
        // −88.85 is the payment at 1% per period over 12 periods on 1000, with the opposite sign
        // to the present value.
        Assert.Equal(-88.85, D(Call("tvm_pmt", N(12), N(12), N(1000), N(0))), 2);
        var flows = Value.Bag([Bag(500, 1), Bag(700, 1)]);
        // Each flow pair is read as an amount and a count: −1000 + 500/1.1 + 700/1.21 ≈ 33.0579.
        Assert.Equal(33.057851, D(Call("npv", N(10), N(-1000), flows)), 5);
        Assert.Equal(12.3212, D(Call("irr", N(-1000), flows)), 3);

        // First row: 1% of 1000 gives −10 interest, so the −100 payment leaves −90 of principal
        // and a balance of 910.
        Assert.True(AmortizationSchedule.TryBuild(1000m, 12m, -100m, 2, 12m, 12m, false, out var rows, out _));
        Assert.Equal(910m, Math.Round(rows[0].Balance, 6));
        Assert.Equal(-10m, Math.Round(rows[0].Interest, 6));
        Assert.Equal(-90m, Math.Round(rows[0].Principal, 6));
    }

    [Fact]
    public void BaseN_value_beyond_64_bits_fails_with_a_coercion_error()
    {
        // 1e20 is larger than 64 bits can hold. TryInvoke still returns true, because the name
        // resolves, and the failure is carried in the result.
        Assert.True(Dispatcher.TryInvoke("to_bin", [N(100000000000000000000m)], NumericEvalOptions.Default, default, out var result));
        Assert.Equal("E2001-CROSS-DOMAIN-COERCION", result.Error?.Code);
    }

    [Fact]
    public void DateBagText_mixed_kind_bags_fail_or_sort_without_throwing()
    {
        var day = Value.Date(new DateTimeOffset(2024, 2, 29, 10, 0, 0, TimeSpan.Zero));
        var dayBefore = Value.Date(new DateTimeOffset(2024, 2, 28, 10, 0, 0, TimeSpan.Zero));
        Assert.True(Dispatcher.TryInvoke("bag_min", [Value.Bag([day, N(5)])], NumericEvalOptions.Default, default, out var min));
        Assert.Equal("E3006-DOMAIN-ERROR", min.Error?.Code);
        Assert.True(Dispatcher.TryInvoke("bag_median", [Value.Bag([Value.Text("a"), N(5)])], NumericEvalOptions.Default, default, out var median));
        Assert.Equal("E3006-DOMAIN-ERROR", median.Error?.Code);

        var sorted = Call("bag_sort", Value.Bag([day, Value.Missing(), dayBefore])).AsBag;
        // Dates sort in ascending order, and the Missing value goes last.
        Assert.Equal(new[] { dayBefore.AsDate, day.AsDate }, sorted.Take(2).Select(v => v.AsDate));
        Assert.Equal(ValueKind.Missing, sorted[2].Kind);
    }
}
