namespace Meldero.Engine.Spreadsheet.Functions;

// Decimal square root for SQRT.
internal static class DecimalMath
{
    public static decimal Sqrt(decimal value)
    {
        if (value < 0m)
            throw new ArgumentOutOfRangeException(nameof(value), "Square root of a negative number is undefined.");
        // Zero returns at once, because Newton's step would otherwise divide by a zero guess.
        if (value == 0m) return 0m;

        // Start from the double estimate, then refine with Newton's
        // method to decimal precision, bounded by 50 iterations.
        var estimate = Math.Sqrt((double)value);
        // The double cast always succeeds, since every decimal is far within double range; the
        // fallback covers a non-positive estimate only.
        var guess = double.IsFinite(estimate) && estimate > 0
            ? (decimal)estimate
            : value; // degenerate; Newton still works

        for (var i = 0; i < 50; i++)
        {
            decimal next;
            // `value / guess` can overflow for extreme inputs; the last good guess is then
            // returned.
            try { next = (guess + value / guess) / 2m; }
            catch (OverflowException) { break; } // converged as far as the type allows
            // The loop stops once a step leaves the guess unchanged, which means the last digit is
            // fixed.
            if (next == guess) break;
            guess = next;
        }
        return guess;
    }
}
