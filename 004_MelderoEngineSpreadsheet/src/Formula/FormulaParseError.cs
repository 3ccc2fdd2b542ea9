namespace Meldero.Engine.Spreadsheet.Formula;

/// <summary>
/// A failed formula-source parse: a human-readable message plus the precise cause and
/// source position an authoring diagnostic needs. Shared by the
/// <see cref="Grammar.SpreadsheetGrammar"/> reference grammar (which raises these as
/// <see cref="Grammar.FormulaParseException"/>) and the generated
/// <see cref="Generated.GeneratedSpreadsheetGrammar"/> source (ADR-0171 §12).
/// </summary>
public sealed class FormulaParseError
{
    /// <summary>Creates a parse error.</summary>
    /// <param name="message">the human-readable message.</param>
    /// <param name="position">the zero-based source position, or -1 when unknown.</param>
    /// <param name="cause">the precise cause.</param>
    public FormulaParseError(string message, int position, FormulaParseErrorCause cause = FormulaParseErrorCause.General)
    {
        // A null message throws. Position is not validated, so ToString treats any negative value
        // as unknown, not just -1.
        Message = message ?? throw new ArgumentNullException(nameof(message));
        Position = position;
        Cause = cause;
    }

    /// <summary>The human-readable message.</summary>
    public string Message { get; }

    /// <summary>The zero-based source position, or -1 when unknown.</summary>
    public int Position { get; }

    /// <summary>The precise cause.</summary>
    public FormulaParseErrorCause Cause { get; }

    /// <inheritdoc />
    public override string ToString()
    {
        // The position is shown only when it is non-negative: ("Unexpected ')'", 7) renders as
        // "Unexpected ')' (at 7)", while position -1 gives the bare message.
        return Position >= 0 ? $"{Message} (at {Position})" : Message;
    }
}
