/*
 * Holds the small types the CAS notebook builds on: a cell's parameters, one evaluation's outcome,
 * the palette's sections and buttons, pop-list choices and remembered notebook files. The
 * parameters are an immutable record that changes only through with-copies. An outcome is either a
 * success with nodes, LaTeX and optional roots, or a failure with a message and an optional
 * rejected parameter. The catalog builds fresh palette view models on each call and marks the
 * operations the CAS lacks as unavailable, so pressing them adds no cell.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Meldero.Desktop.Input;
using Meldero.Desktop.Localisation;
using Meldero.Engine.Leibniz.Cas.Ir;
using Meldero.Engine.Leibniz.Cas.Operations;

namespace Meldero.Desktop.ViewModels.Engineer;

/// <summary>A cell's parameters: the variable, derivative order, bounds, limit point and side, series centre and order, the solve's right side.</summary>
public sealed record CasCellParameters
{
    /// <summary>
    /// One shared instance serves every new palette cell; its init-only properties cannot change,
    /// so edits make copies with with.
    /// </summary>
    public static CasCellParameters Default { get; } = new();

    /// <summary>
    /// Null means the cell takes its first free variable, or x when it has none.
    /// </summary>
    public string? Variable { get; init; }
    /// <summary>
    /// The order chip writes this for every operation except Series, which uses SeriesOrder
    /// instead.
    /// </summary>
    public int DerivativeOrder { get; init; } = 1;
    /// <summary>
    /// When both bounds are null the bounds chip opens empty; one bound can be set without the
    /// other, since typing a single value sets only the lower one.
    /// </summary>
    public string? LowerBound { get; init; }
    public string? UpperBound { get; init; }
    /// <summary>
    /// The limit point, series centre and solve right side stay as text and default to "0".
    /// </summary>
    public string LimitTarget { get; init; } = "0";
    public CasLimit.Direction LimitDirection { get; init; } = CasLimit.Direction.Both;
    public string SeriesCentre { get; init; } = "0";
    public int SeriesOrder { get; init; } = 5;
    public string SolveAgainst { get; init; } = "0";
}

/// <summary>One evaluation of a cell: the result with its nodes and LaTeX (and a solve's roots), or the error and the rejected parameter.</summary>
public sealed record CasCellResult(
    bool Success,
    IReadOnlyList<SchoolEchoNode> Nodes,
    string Latex,
    CasExpression? Result,
    IReadOnlyList<CasExpression>? Roots,
    string? InvalidParameter,
    string? ErrorMessage)
{
    /// <summary>
    /// A success carries no invalid parameter or error message, and its roots may be null.
    /// </summary>
    public static CasCellResult Ok(CasExpression result, IReadOnlyList<SchoolEchoNode> nodes, string latex, IReadOnlyList<CasExpression>? roots) =>
        new(true, nodes, latex, result, roots, null, null);

    /// <summary>
    /// A failure carries empty nodes and LaTeX, so the cell shows no result, and it may name the
    /// parameter whose chip is marked.
    /// </summary>
    public static CasCellResult Failure(string message, string? invalidParameter = null) =>
        new(false, Array.Empty<SchoolEchoNode>(), string.Empty, null, null, invalidParameter, message);
}

/// <summary>One palette button: the operation it adds as a cell.</summary>
public sealed class CasPaletteItemViewModel(CasOperation operation, string label, string tooltip, bool isAvailable)
{
    public CasOperation Operation { get; } = operation;
    public string Label { get; } = label;
    public string Tooltip { get; } = tooltip;
    public bool IsAvailable { get; } = isAvailable;
}

/// <summary>One palette section: its title, an optional tag and its buttons.</summary>
public sealed class CasPaletteSectionViewModel(string title, string tag, IReadOnlyList<CasPaletteItemViewModel> items)
{
    public string Title { get; } = title;
    public string Tag { get; } = tag;
    /// <summary>
    /// Every section in the catalog passes an empty tag, so this is false for each of them.
    /// </summary>
    public bool HasTag => Tag.Length > 0;
    public IReadOnlyList<CasPaletteItemViewModel> Items { get; } = items;
}

/// <summary>The CAS palette: its sections and each operation's cell tag.</summary>
public static class CasPaletteCatalog
{
    private const string NotInCas = "The CAS has no such routine yet.";

    /// <summary>
    /// Operations without their own tag fall back to the upper-case enum name, so Collect becomes
    /// COLLECT.
    /// </summary>
    public static string CellTag(CasOperation operation) => operation switch
    {
        CasOperation.Expand => "EXPAND",
        CasOperation.Factor => "FACTOR",
        CasOperation.Simplify => "SIMPLIFY",
        CasOperation.Differentiate => "d/dx",
        CasOperation.Integrate => "∫",
        CasOperation.Limit => "lim",
        CasOperation.Series => "SERIES",
        CasOperation.Solve => "SOLVE",
        var other => other.ToString().ToUpperInvariant(),
    };

    /// <summary>
    /// Each call builds new section and item view models; section titles and tooltips go through
    /// translation, button labels do not.
    /// </summary>
    public static IReadOnlyList<CasPaletteSectionViewModel> Sections() =>
    [
        new(StringTranslate.Tr("Algebra"), string.Empty,
        [
            Item(CasOperation.Expand, "expand", "Multiply out products and powers"),
            Item(CasOperation.Factor, "factor", "Write as a product of factors"),
            Item(CasOperation.Simplify, "simplify", "Bring to the simplest form"),
            Item(CasOperation.Collect, "collect", NotInCas, false),
            Item(CasOperation.Apart, "apart", NotInCas, false),
            Item(CasOperation.Subst, "subst", NotInCas, false),
        ]),
        new(StringTranslate.Tr("Calculus"), string.Empty,
        [
            Item(CasOperation.Differentiate, "d/dx", "Differentiate (wrt, order)"),
            Item(CasOperation.Integrate, "∫ dx", "Integrate (wrt, bounds)"),
            Item(CasOperation.Limit, "lim", "Limit (point, side)"),
            Item(CasOperation.Series, "series", "Taylor series (centre, order)"),
            Item(CasOperation.Sum, "Σ", NotInCas, false),
            Item(CasOperation.PartialDifferentiate, "∂", NotInCas, false),
        ]),
        new(StringTranslate.Tr("Equations"), string.Empty,
        [
            Item(CasOperation.Solve, "solve", "Solve for the variable (= right side)"),
            Item(CasOperation.NSolve, "nsolve", NotInCas, false),
            Item(CasOperation.DSolve, "dsolve", NotInCas, false),
        ]),
        new(StringTranslate.Tr("Transforms"), string.Empty,
        [
            Item(CasOperation.Laplace, "ℒ", NotInCas, false),
            Item(CasOperation.InverseLaplace, "ℒ⁻¹", NotInCas, false),
            Item(CasOperation.ZTransform, "𝒵", NotInCas, false),
        ]),
    ];

    /// <summary>
    /// Items default to available; the unavailable ones pass the shared NotInCas tooltip and false.
    /// </summary>
    private static CasPaletteItemViewModel Item(CasOperation operation, string label, string tooltip, bool available = true) =>
        new(operation, label, StringTranslate.Tr(tooltip), available);
}

/// <summary>A choice in a parameter's pop list (a variable, a side).</summary>
public sealed partial class CasPopItemViewModel(string caption, string annotation, string value) : ObservableObject
{
    public string Caption { get; } = caption;
    public string Annotation { get; } = annotation;
    public string Value { get; } = value;

    /// <summary>
    /// Observable so the list can light the choice that matches the parameter's current value.
    /// </summary>
    [ObservableProperty]
    private bool _on;
}

/// <summary>A notebook file opened or saved in this session, for the file menu.</summary>
public sealed partial class CasNotebookFileItemViewModel(string path) : ObservableObject
{
    public string Path { get; } = path;
    /// <summary>
    /// The caption drops folder and extension, so notes/algebra.cas shows as algebra.
    /// </summary>
    public string Caption => System.IO.Path.GetFileNameWithoutExtension(Path);

    /// <summary>
    /// The notebook checks only the most recently opened or saved file.
    /// </summary>
    [ObservableProperty]
    private bool _isChecked;
}
