namespace Meldero.Desktop.ViewModels.School.Recursion;

using Meldero.Build;
using Meldero.Engine.Leibniz.Recursion;

/// <summary>Header cell with recurrence-graph vocabulary (g, h1..hk, f, sigma, t).</summary>
public sealed class RecursionHeaderCellVm
{
    /// <summary>
    /// All four values are stored as given. Only IsSigma and HueIndex drive styling flags.
    /// </summary>
    public RecursionHeaderCellVm(string label, string subLabel, int hueIndex, bool isSigma)
    {
        Label = label;
        SubLabel = subLabel;
        HueIndex = hueIndex;
        IsSigma = isSigma;
    }

    public string Label { get; }

    public string SubLabel { get; }

    /// <summary>0 none, 1 h1 blue, 2 h2 orange, 3 h3 teal.</summary>
    public int HueIndex { get; }

    public bool IsSigma { get; }

    /// <summary>
    /// Each of the values 1, 2 and 3 sets exactly one hue flag. A value of 0 or anything outside
    /// 1..3 sets none.
    /// </summary>
    public bool HueA => HueIndex == 1;

    public bool HueB => HueIndex == 2;

    public bool HueC => HueIndex == 3;
}

/// <summary>One glyph-spaced cell in a timeline row. A plain record.</summary>
public sealed class RecursionCellVm
{
    public RecursionCellVm(string text, bool isSigma, bool isNegative)
    {
        Text = text;
        IsSigma = isSigma;
        IsNegative = isNegative;
    }

    public string Text { get; }

    public bool IsSigma { get; }

    public bool IsNegative { get; }
}

/// <summary>One timeline row: the index, its cells, the selection state, its kind.</summary>
[ReactorObfuscation(Exclude = true)]
public sealed partial class RecursionRowVm : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// The cells list is kept by reference. IndexText is the row's display label, separate from the
    /// numeric RowIndex.
    /// </summary>
    public RecursionRowVm(int rowIndex, string indexText, IReadOnlyList<RecursionCellVm> cells, RecursionRowKind kind)
    {
        RowIndex = rowIndex;
        IndexText = indexText;
        Cells = cells;
        Kind = kind;
    }

    public int RowIndex { get; }

    public string IndexText { get; }

    public IReadOnlyList<RecursionCellVm> Cells { get; }

    public RecursionRowKind Kind { get; }

    /// <summary>
    /// Only Data and Limit have flags here; any other kind leaves both false.
    /// </summary>
    public bool IsDataRow => Kind == RecursionRowKind.Data;

    public bool IsLimitRow => Kind == RecursionRowKind.Limit;

    /// <summary>Whether this row is the currently selected one.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isSelected;
}

/// <summary>One verdict in the footnote panel.</summary>
public sealed class RecursionVerdictVm
{
    public RecursionVerdictVm(ConvergenceVerdict kind, string tag, string headline, string explanation)
    {
        Kind = kind;
        Tag = tag;
        Headline = headline;
        Explanation = explanation;
    }

    public ConvergenceVerdict Kind { get; }

    public string Tag { get; }

    public string Headline { get; }

    public string Explanation { get; }

    /// <summary>
    /// At most one of these flags is true. A verdict kind outside these three sets none.
    /// </summary>
    public bool IsConverged => Kind == ConvergenceVerdict.Converged;

    public bool IsDiverged => Kind == ConvergenceVerdict.Diverged;

    public bool IsOscillating => Kind == ConvergenceVerdict.Oscillating;

    /// <summary>
    /// Headline must be non-null; an empty string means there is no headline to show.
    /// </summary>
    public bool HasHeadline => Headline.Length > 0;
}

/// <summary>One solution constant bound by the explicit formula.</summary>
public sealed class RecursionVarRowVm
{
    public RecursionVarRowVm(string name, string sub, string value, bool accent, bool negative)
    {
        Name = name;
        Sub = sub;
        Value = value;
        Accent = accent;
        Negative = negative;
    }

    public string Name { get; }

    public string Sub { get; }

    public string Value { get; }

    public bool Accent { get; }

    public bool Negative { get; }

    /// <summary>
    /// Sub must be non-null; an empty string means there is no subscript.
    /// </summary>
    public bool HasSub => Sub.Length > 0;
}

/// <summary>One working line: a label and its value.</summary>
public sealed class RecursionWorkingVm
{
    public RecursionWorkingVm(string label, string value)
    {
        Label = label;
        Value = value;
    }

    public string Label { get; }

    public string Value { get; }
}

/// <summary>One narrated step of the focused row's derivation.</summary>
public sealed class RecursionStepVm
{
    public RecursionStepVm(string index, string title, string expression, bool pending)
    {
        Index = index;
        Title = title;
        Expression = expression;
        Pending = pending;
    }

    /// <summary>The step's number or kind mark.</summary>
    public string Index { get; }

    public string Title { get; }

    public string Expression { get; }

    public bool Pending { get; }

    /// <summary>
    /// Expression must be non-null; an empty string means the step has no expression line.
    /// </summary>
    public bool HasExpression => Expression.Length > 0;
}

/// <summary>
/// One drag chip in the arithmetic workspace. Display is the symbol the person reads;
/// Insert is the text placed into the expression (e.g. <c>g_k</c>, <c>h_j</c> or <c>sigma</c>).
/// </summary>
public sealed class RecursionTokenVm
{
    public RecursionTokenVm(string display, string insert, bool isOperator, int hueIndex)
    {
        Display = display;
        Insert = insert;
        IsOperator = isOperator;
        HueIndex = hueIndex;
    }

    public string Display { get; }

    public string Insert { get; }

    public bool IsOperator { get; }

    /// <summary>0 none, 1 h1 blue, 2 h2 orange, 3 h3 teal.</summary>
    public int HueIndex { get; }

    /// <summary>
    /// Same mapping as the header cells: only 1, 2 or 3 sets a hue flag.
    /// </summary>
    public bool HueA => HueIndex == 1;

    public bool HueB => HueIndex == 2;

    public bool HueC => HueIndex == 3;
}

/// <summary>A quick-pick example recurrence for the explore mode.</summary>
public sealed class RecursionExampleVm
{
    /// <summary>
    /// Order and Initials are taken as given. Keeping the number of initial values consistent with
    /// Order is up to the caller.
    /// </summary>
    public RecursionExampleVm(string title, string recurrence, int order, string rhs, IReadOnlyList<decimal> initials)
    {
        Title = title;
        Recurrence = recurrence;
        Order = order;
        Rhs = rhs;
        Initials = initials;
    }

    public string Title { get; }

    public string Recurrence { get; }

    public int Order { get; }

    public string Rhs { get; }

    public IReadOnlyList<decimal> Initials { get; }
}
