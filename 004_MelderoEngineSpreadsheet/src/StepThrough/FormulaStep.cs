using Meldero.Engine.Leibniz;
using Meldero.Engine.Spreadsheet.Model;

namespace Meldero.Engine.Spreadsheet.StepThrough
{
    /// <summary>A single entry in a step-through trace: an expression, its source substituted with
    /// each leaf's value, and the result — a number or an error (CELLSHEET.md § 5.4). Referenced
    /// cells display as their live value; the substituted text shows the numbers the formula used
    /// (§ 5.8, the substituted view).</summary>
    public sealed record FormulaStep
    {
        /// <summary>
        /// Private so every step comes from ForValue or ForError, which keeps Error null exactly
        /// when the step holds a number.
        /// </summary>
        private FormulaStep(string expression, string substituted, string resultText, Value value, CellError? error)
        {
            Expression = expression;
            Substituted = substituted;
            ResultText = resultText;
            Value = value;
            Error = error;
        }

        /// <summary>The expression as written between commas -- a leaf's address, a sub-shape tag, or a function (§ 9.3).</summary>
        public string Expression { get; }

        /// <summary>The source with each leaf reference replaced by its value and the expression's link name by its operator symbol, for a step's own level (§ 5.4, § 5.8).</summary>
        public string Substituted { get; }

        /// <summary>What the expression came to, in text: the number's shortest round-trip rendering, or the error's symbol (§ 5.8, § 9.3).</summary>
        public string ResultText { get; }

        /// <summary>The expression's value as its data flowed into it (§ 5.4).</summary>
        public Value Value { get; }

        /// <summary>The error the expression produced, or <see langword="null"/> when it evaluated to a number (§ 5.5).</summary>
        public CellError? Error { get; }

        /// <summary>Whether the expression produced an error rather than a number.</summary>
        public bool IsError => Error is not null;

        /// <summary>
        /// Error stays null here, which is what makes IsError false. The caller supplies the
        /// rendered result text, so keeping it in step with the value is up to the caller.
        /// </summary>
        internal static FormulaStep ForValue(string expression, string substituted, string resultText, Value value) =>
            new(expression, substituted, resultText, value, null);

        /// <summary>
        /// The result text is always the error's own symbol, so the rendering cannot disagree with
        /// the error. The value becomes Value.Missing rather than a number.
        /// </summary>
        internal static FormulaStep ForError(string expression, string substituted, CellError error) =>
            new(expression, substituted, error.Symbol, Value.Missing(null), error);
    }
}
