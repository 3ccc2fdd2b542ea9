namespace Meldero.Engine.Spreadsheet.Formula;

/// <summary>A lexical error in a formula body, with the offending position and its cause.</summary>
internal sealed class FormulaLexException : Exception
{
    /// <summary>
    /// Cause defaults to General. The tokenizer passes MalformedRange for range-shape failures such
    /// as a missing end cell.
    /// </summary>
    public FormulaLexException(string message, int position, FormulaParseErrorCause cause = FormulaParseErrorCause.General)
        : base(message)
    {
        Position = position;
        Cause = cause;
    }

    /// <summary>The zero-based index in the formula body where the error was detected.</summary>
    public int Position { get; }

    /// <summary>The classified cause of the error.</summary>
    public FormulaParseErrorCause Cause { get; }
}
