using Meldero.Engine.Spreadsheet.Model;

namespace Meldero.Engine.Spreadsheet.StepThrough;

/// <summary>
/// The result of stepping through one spreadsheet formula cell —
/// the bottom-up sequence of sub-expressions the cell's value is assembled from, plus the
/// cell's error state. Produced on demand by <see cref="FormulaStepThrough.ForCell"/>; a
/// pure, ephemeral artifact (nothing persisted).
/// </summary>
public sealed class FormulaStepThroughResult
{
    /// <summary>
    /// Steps is kept as given and not copied; callers pass arrays or the walker's own list.
    /// </summary>
    internal FormulaStepThroughResult(
        IReadOnlyList<FormulaStep> steps,
        string formulaText,
        FormulaStepThroughKind kind,
        FormulaParseProblem? parseProblem = null)
    {
        Steps = steps;
        FormulaText = formulaText;
        Kind = kind;
        ParseProblem = parseProblem;
    }

    /// <summary>
    /// The reduction steps, in bottom-up evaluation order (the last is the root; on error the
    /// last is the erroring sub-expression). Empty when the formula did not parse — see
    /// <see cref="ParseProblem"/>.
    /// </summary>
    public IReadOnlyList<FormulaStep> Steps { get; }

    /// <summary>
    /// The display-form formula text (the cell's source without a leading <c>=</c>) — the
    /// root formula the steps reduce.
    /// </summary>
    public string FormulaText { get; }

    /// <summary>What stepping produced — decides how the view presents the result (table vs message).</summary>
    public FormulaStepThroughKind Kind { get; }

    /// <summary>
    /// The parse problem to surface when <see cref="Kind"/> is
    /// <see cref="FormulaStepThroughKind.ParseError"/>; <see langword="null"/> otherwise.
    /// </summary>
    public FormulaParseProblem? ParseProblem { get; }

    /// <summary><see langword="true"/> when there are reduction steps to show.</summary>
    public bool HasSteps => Steps.Count > 0;

    /// <summary>
    /// The error of the last step, or <see langword="null"/> when there are no steps or the formula
    /// evaluated to a value.
    /// </summary>
    public CellError? FinalError => Steps.Count > 0 ? Steps[^1].Error : null;

    /// <summary><see langword="true"/> when the formula's value is an error.</summary>
    public bool EndedInError => FinalError is not null;
}
