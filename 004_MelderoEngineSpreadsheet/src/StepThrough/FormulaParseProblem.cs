using Meldero.Engine.Spreadsheet.Model;

namespace Meldero.Engine.Spreadsheet.StepThrough;

/// <summary>
/// Structured error from formula parsing.
/// Two fields: <c>Code</c> is a <see cref="CellErrorCode"/>; <c>Message</c> is the
/// human-readable detail.
/// </summary>
public sealed record FormulaParseProblem(CellErrorCode Code, string Message);
