using Meldero.Engine.Leibniz;

namespace Meldero.Engine.Spreadsheet.Model;

// The constructor is `private protected`, so code outside this type
// cannot derive from it. The subclasses declared here form the set:
// (EmptyContent | ConstantContent | FormulaContent | TextContent).
public abstract class CellContent
{
    public abstract CellContentKind Kind { get; }

    // Invariant: canonical empty instance is shared; do not allocate
    // ad-hoc.
    public static EmptyContent Empty { get; } = new();

    private protected CellContent() { }

    // Converts the raw text the user typed into a typed cell:
    //   null/whitespace    → Empty
    //   leading `=`        → FormulaContent (text after `=`; double `==`
    //                        yields formula text `=`)
    //   leading `"`        → TextContent (closing `"` stripped when
    //                        present; lone `"` yields empty label)
    //   parses as a literal→ ConstantContent
    //   anything else      → TextContent (the raw input itself)
    public static CellContent FromRawInput(string rawInput)
    {
        // Whitespace-only input also yields Empty, so a cell holding only spaces is never kept as
        // text.
        if (string.IsNullOrWhiteSpace(rawInput)) return Empty;

        // The first character is safe to read here because the whitespace check above rejects
        // empty strings.
        switch (rawInput[0])
        {
            case '=':
                // Everything after the first `=` is kept verbatim, so `==1` becomes formula text
                // `=1`.
                return new FormulaContent(rawInput[1..]);
            case '"':
                // The length check keeps a lone `"` from being stripped twice, which would make an
                // invalid range.
                var label = rawInput.Length > 1 && rawInput[^1] == '"'
                    ? rawInput[1..^1]
                    : rawInput[1..];
                return new TextContent(label);
        }

        // Literal parsing runs only after the `=` and `"` prefixes, so `"12` stays text and is
        // never read as a number.
        if (LiteralParser.TryParseLiteral(rawInput, out var value, out _))
            return new ConstantContent(rawInput, value);

        // Input that is not a literal keeps its original spacing; only the literal check trims.
        return new TextContent(rawInput);
    }

    public sealed class EmptyContent : CellContent
    {
        // Invariant: only CellContent.Empty is instantiated.
        internal EmptyContent() { }

        public override CellContentKind Kind => CellContentKind.Empty;
    }

    public sealed class ConstantContent : CellContent
    {
        internal ConstantContent(string rawInput, Value value)
        {
            RawInput = rawInput;
            Value = value;
        }

        public override CellContentKind Kind => CellContentKind.Constant;

        // Literal as the user typed it (e.g. `1/3`).
        public string RawInput { get; }

        // Cached exact value.
        public Value Value { get; }

        // Static-factory style: `FromValue(raw, value)`. Constructs a
        // cell with a known Value rather than parsing raw text.
        // Distinct from the constructor only in its name.
        internal static ConstantContent FromValue(string rawInput, Value value)
            => new(rawInput, value);
    }

    public sealed class FormulaContent : CellContent
    {
        internal FormulaContent(string rawText)
        {
            RawText = rawText;
        }

        public override CellContentKind Kind => CellContentKind.Formula;

        // Formula source after the leading `=`, as typed. Empty string
        // when the formula is just `=`.
        public string RawText { get; }

        /// <summary>
        /// No constructor or initializer sets this, so it stays null on every instance built here.
        /// </summary>
        public object ParsedExpression { get; }
    }

    // Plain text, including text typed via the leading-`"` form
    // (stripped).
    public sealed class TextContent : CellContent
    {
        internal TextContent(string label) => Label = label;

        public override CellContentKind Kind => CellContentKind.Text;

        // Stripped of any leading `"` literal-quote marker. May be
        // empty when the input was a lone `"`.
        public string Label { get; }
    }
}
