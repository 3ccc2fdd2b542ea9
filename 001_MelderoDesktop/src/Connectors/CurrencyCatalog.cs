/*
 * Holds a fixed list of currencies with display symbols and names, plus lookups by code that
 * ignore case and fall back to the code itself.
 */
using Meldero.Build;

namespace Meldero.Desktop.Connectors;

/// <summary>One currency the tape converts to: ISO code, symbol and English name.</summary>
[ReactorObfuscation(Exclude = true)]
public sealed record CurrencyInfo(string Code, string Symbol, string Name);

/// <summary>The currencies the tape profiles offer; an unknown code shows as itself.</summary>
public static class CurrencyCatalog
{
    /// <summary>
    /// Symbols that should stand apart from the amount carry their own trailing space, for example
    /// "CHF " against "$".
    /// </summary>
    public static IReadOnlyList<CurrencyInfo> All { get; } =
    [
        new("EUR", "€", "Euro"),
        new("USD", "$", "US dollar"),
        new("GBP", "£", "Pound sterling"),
        new("CHF", "CHF ", "Swiss franc"),
        new("JPY", "¥", "Japanese yen"),
        new("CNY", "CN¥", "Chinese yuan"),
        new("CAD", "CA$", "Canadian dollar"),
        new("AUD", "A$", "Australian dollar"),
        new("NZD", "NZ$", "New Zealand dollar"),
        new("SEK", "kr ", "Swedish krona"),
        new("NOK", "kr ", "Norwegian krone"),
        new("DKK", "kr ", "Danish krone"),
        new("PLN", "zł ", "Polish złoty"),
        new("CZK", "Kč ", "Czech koruna"),
        new("HUF", "Ft ", "Hungarian forint"),
        new("RON", "lei ", "Romanian leu"),
        new("TRY", "₺", "Turkish lira"),
        new("INR", "₹", "Indian rupee"),
        new("BRL", "R$", "Brazilian real"),
        new("MXN", "MX$", "Mexican peso"),
        new("ZAR", "R ", "South African rand"),
        new("KRW", "₩", "South Korean won"),
        new("SGD", "S$", "Singapore dollar"),
        new("HKD", "HK$", "Hong Kong dollar"),
    ];

    /// <summary>
    /// Returns the first entry whose code matches ignoring case, so "eur" finds EUR; a null code
    /// matches nothing.
    /// </summary>
    private static CurrencyInfo? Find(string? code) =>
        All.FirstOrDefault(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// For an unknown code, the code plus a space stands in as the symbol: "XYZ" gives "XYZ ", and
    /// null gives " ".
    /// </summary>
    public static string SymbolFor(string? code) => Find(code)?.Symbol ?? (code ?? string.Empty) + " ";

    /// <summary>
    /// For an unknown code, the code itself is the name; null gives an empty string.
    /// </summary>
    public static string NameFor(string? code) => Find(code)?.Name ?? code ?? string.Empty;
}
