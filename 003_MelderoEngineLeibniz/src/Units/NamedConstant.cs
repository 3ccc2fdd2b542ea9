/*
 * Holds a constant's value and uncertainty as text; each method parses its text to decimal on
 * every call, using invariant culture so results do not depend on locale.
 */
using System.Globalization;

namespace Meldero.Engine.Leibniz.Units;

public sealed record NamedConstant(
    string Name,
    string Alias,
    string Symbol,
    string ValueText,
    string UnitExpression,
    string UncertaintyText,
    bool IsMathematical,
    string Description)
{
    public decimal ToDecimal()
    {
        // Float style accepts a sign, decimal point and exponent; unparsable text throws rather
        // than returning a default.
        return decimal.Parse(ValueText, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    public decimal UncertaintyToDecimal()
    {
        return decimal.Parse(UncertaintyText, NumberStyles.Float, CultureInfo.InvariantCulture);
    }
}
