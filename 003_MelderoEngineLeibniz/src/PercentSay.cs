using System.Globalization;
using Meldero.Build;

namespace Meldero.Engine.Leibniz;

/// <summary>
/// One percent phrase with the number it says: "15 % of 80 is 12". <see cref="RichText"/> is the same
/// phrase with its numbers between asterisks, for a view that sets them apart. The static members are
/// the percent arithmetic; each answers null where the phrase has no value (a whole of zero).
/// </summary>
[ReactorObfuscation(Exclude = true)]
public sealed record PercentSay(string Text, string RichText, decimal Value)
{
    /// <summary>p % of whole.</summary>
    public static PercentSay Of(decimal percent, decimal whole)
    {
        var part = percent * whole / 100m;
        return Say($"*{N(percent)} %* of *{N(whole)}* is *{N(part)}*", part);
    }

    /// <summary>What percent part is of whole; null for a whole of zero.</summary>
    public static PercentSay? Ratio(decimal part, decimal whole)
    {
        if (whole == 0m) return null;
        var percent = part / whole * 100m;
        return Say($"*{N(part)}* is *{N(percent)} %* of *{N(whole)}*", percent);
    }

    /// <summary>The whole of which part is p %; null for p of zero.</summary>
    public static PercentSay? Whole(decimal part, decimal percent)
    {
        if (percent == 0m) return null;
        var whole = part * 100m / percent;
        return Say($"*{N(part)}* is *{N(percent)} %* of *{N(whole)}*", whole);
    }

    /// <summary>value changed by p % (a raise for p &gt; 0, a reduction for p &lt; 0).</summary>
    public static PercentSay Change(decimal value, decimal percent)
    {
        var result = value * (1m + percent / 100m);
        var sign = percent < 0 ? "−" : "+";
        return Say($"*{N(value)}* {sign} *{N(Math.Abs(percent))} %* is *{N(result)}*", result);
    }

    /// <summary>The percent change from one value to another; null when from is zero.</summary>
    public static PercentSay? ChangeBetween(decimal from, decimal to)
    {
        if (from == 0m) return null;
        var percent = (to - from) / from * 100m;
        return Say($"*{N(from)}* to *{N(to)}* is a change of *{(percent < 0 ? "−" : "+")}{N(Math.Abs(percent))} %*", percent);
    }

    /// <summary>A number as the phrases print it: up to 4 decimals, no trailing zeros, − for minus.</summary>
    public static string N(decimal value) =>
        Math.Round(value, 4).ToString("0.####", CultureInfo.InvariantCulture).Replace('-', '−');

    private static PercentSay Say(string rich, decimal value) => new(rich.Replace("*", string.Empty), rich, value);
}
