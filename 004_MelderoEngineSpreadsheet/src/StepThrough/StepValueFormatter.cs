/*
 * Turns any evaluator value into a short display string for step-through output. Format dispatches
 * on the value kind and hands bags, complex numbers and matrices to helpers; bag elements recurse
 * back through Format, so nested bags nest their braces. Numeric and date text uses the invariant
 * culture, so the output does not depend on the machine locale.
 */
using System.Linq;
using System.Text;
using Meldero.Engine.Leibniz;

namespace Meldero.Engine.Spreadsheet.StepThrough
{
    /// <summary>
    /// Renders a LIBERA <see cref="Value"/> as a short human-readable string for the Step-through
    /// reducer / value-op steps. Scalars use their natural canonical representation; bags and
    /// matrices use a bracketed, comma-separated form.
    /// </summary>
    internal static class StepValueFormatter
    {
        public static string Format(Value value)
        {
            switch (value.Kind)
            {
                case ValueKind.Missing:
                    return string.Empty;
                case ValueKind.Decimal:
                    return value.AsDecimal.ToString(System.Globalization.CultureInfo.InvariantCulture);
                case ValueKind.BigInteger:
                    return value.AsBigInteger.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                case ValueKind.Rational:
                    return value.AsRational.ToString();
                case ValueKind.Text:
                    return value.AsText;
                case ValueKind.Bool:
                    return value.AsBool ? "TRUE" : "FALSE";
                case ValueKind.Bag:
                    return FormatBag(value.AsBag);
                case ValueKind.Complex:
                    return FormatComplex(value);
                case ValueKind.Date:
                    // The "O" format gives a round-trip ISO 8601 string.
                    return value.AsDate.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
                case ValueKind.Duration:
                    return value.AsDuration.ToString();
                case ValueKind.Matrix:
                    return FormatMatrix(value);
                // Kinds without a case are shown by their enum name rather than causing a failure.
                default:
                    return value.Kind.ToString();
            }
        }

        /// <summary>
        /// Bags use braces, unlike the square brackets CsvExporter writes. A bag holding 1 and a
        /// nested bag of 2 and 3 shows as {1, {2, 3}}, and an empty bag gives {}.
        /// </summary>
        private static string FormatBag(System.Collections.Generic.IReadOnlyList<Value> elements)
        {
            var sb = new StringBuilder();
            sb.Append('{');
            for (int i = 0; i < elements.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(Format(elements[i]));
            }
            sb.Append('}');
            return sb.ToString();
        }

        private static string FormatComplex(Value value)
        {
            var c = value.AsComplex;
            string real = c.Real.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            string imag = Math.Abs(c.Imaginary).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            // The sign comes from the imaginary part and its magnitude is printed separately, so
            // real 3 and imaginary -2 give 3 - 2i rather than 3 + -2i.
            char sign = c.Imaginary < 0 ? '-' : '+';
            return $"{real} {sign} {imag}i";
        }

        /// <summary>
        /// Rows are separated by semicolons and columns by commas, so a 2×2 matrix of 1, 2, 3, 4
        /// prints as [1, 2; 3, 4]. A matrix with no rows prints [].
        /// </summary>
        private static string FormatMatrix(Value value)
        {
            var matrix = value.AsMatrix;
            var sb = new StringBuilder();
            sb.Append('[');
            for (int r = 0; r < matrix.RowCount; r++)
            {
                if (r > 0) sb.Append("; ");
                for (int c = 0; c < matrix.ColumnCount; c++)
                {
                    if (c > 0) sb.Append(", ");
                    sb.Append(matrix[r, c].ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            sb.Append(']');
            return sb.ToString();
        }
    }
}
