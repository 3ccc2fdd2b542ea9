/*
 * Evaluates the density or probability, cumulative or inverse function of the chosen catalogue
 * distribution at one point or at each value of a pasted list, and fills the result card or table,
 * curve, shaded area, trace, variables and working. Changes to the selection, mode, form or list
 * text go through the generated change handlers. These rebuild the parameter and point fields
 * where needed and then call Compute. Compute resets every pane, rejects any flagged field, and
 * hands off to ComputeVariable or ComputeList. Both reach the engine through Call, which passes
 * the point first and then the parameters in field order.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Controls.Statistics;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.Statistics;
using Meldero.Desktop.ViewModels.School.Statistics;
using Meldero.Engine.Leibniz;

namespace Meldero.Desktop.ViewModels.School.Distribution;

/// <summary>
/// The School Distribution surface: pick one of the catalogue's distributions, the PD, CD or
/// Inverse form and its parameters; Variable mode evaluates one x (or p), List mode a pasted
/// column. The curve, the shaded area, the trace, the variables and the working follow each
/// change. The fields and the curve are the Statistics Dist tab's (<see cref="StatField"/>,
/// <see cref="StatDistViewModel.BuildCurve"/>); the values come from Leibniz's
/// <c>&lt;key&gt;_pdf</c>, <c>_cdf</c> and <c>_quantile</c>.
/// </summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class SchoolDistributionViewModel : ObservableObject
{
    /// <summary>
    /// Used both to evaluate the distribution functions through Call and to draw the curve through
    /// StatDistViewModel.BuildCurve.
    /// </summary>
    private readonly StatisticsEngine _engine;

    /// <summary>
    /// Assigning this runs OnSelectedChanged, which moves the IsSelected flag and rebuilds the
    /// fields. The constructor bypasses that by writing the backing field.
    /// </summary>
    [ObservableProperty] private DistItem _selected;
    [ObservableProperty] private DistInputMode _mode = DistInputMode.Variable;
    [ObservableProperty] private DistForm _form = DistForm.Cd;
    [ObservableProperty] private string _listInput = string.Empty;
    [ObservableProperty] private string _resultLabel = string.Empty;
    [ObservableProperty] private string _resultText = string.Empty;
    [ObservableProperty] private string _resultSub = string.Empty;
    /// <summary>
    /// True only in List mode with nothing pasted, where the card shows a dash and a hint instead
    /// of a value.
    /// </summary>
    [ObservableProperty] private bool _resultIsGhost;
    [ObservableProperty] private bool _showResultCard;
    [ObservableProperty] private bool _showResultTable;
    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private string _errorTitle = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string _errorBadValue = string.Empty;
    /// <summary>
    /// Null when a parameter fails the number check. Every other path draws a curve, even when
    /// evaluation fails.
    /// </summary>
    [ObservableProperty] private StatPlotData? _plot;
    [ObservableProperty] private string _traceTitle = string.Empty;
    /// <summary>
    /// Filled only on a successful Variable-mode evaluation. Compute empties it first on every run.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<TraceSegment> _traceSegments = [];
    [ObservableProperty] private bool _showArea;
    [ObservableProperty] private string _areaLabel = string.Empty;
    [ObservableProperty] private string _areaValue = string.Empty;
    [ObservableProperty] private string _subline = string.Empty;
    [ObservableProperty] private string _meta = string.Empty;
    [ObservableProperty] private string _inputHeading = string.Empty;
    [ObservableProperty] private string _listInputHeader = string.Empty;
    [ObservableProperty] private string _listResultHeader = string.Empty;

    public SchoolDistributionViewModel(StatisticsEngine engine)
    {
        _engine = engine;
        // The first group's first item becomes the starting selection, so the catalogue must yield
        // at least one group with at least one item.
        Groups = DistributionCatalog.BuildGroups();
        // The backing field skips OnSelectedChanged; the flag, fields and first result are set here.
        _selected = Groups[0].Items[0];
        _selected.IsSelected = true;
        // The fields must exist before Compute, which returns at once while Inputs is empty.
        RebuildFields();
        Compute();
    }

    public IReadOnlyList<DistGroup> Groups { get; }

    /// <summary>The distribution's parameters, in the argument order of its functions.</summary>
    public ObservableCollection<StatField> Parameters { get; } = new();

    /// <summary>The one value of Variable mode: x (k for a discrete distribution) or, for Inverse, p.</summary>
    public ObservableCollection<StatField> Inputs { get; } = new();

    public ObservableCollection<DistResultRow> ListRows { get; } = new();
    public ObservableCollection<DistVariable> Variables { get; } = new();
    public ObservableCollection<DistWorkingRow> Working { get; } = new();

    public string ListName => StringTranslate.Tr("List 1");
    public bool IsVariable => Mode == DistInputMode.Variable;
    public bool IsList => Mode == DistInputMode.List;
    public bool IsPd => Form == DistForm.Pd;
    public bool IsCd => Form == DistForm.Cd;
    public bool IsInverse => Form == DistForm.Inverse;

    /// <summary>
    /// The point's symbol depends on both Form and Selected, so RebuildInput must run after either
    /// one changes to rename the input field.
    /// </summary>
    private string PointName => Form == DistForm.Inverse ? "p" : Selected.Continuous ? "x" : "k";

    partial void OnSelectedChanged(DistItem? oldValue, DistItem newValue)
    {
        // The old item loses its flag before the new one gets it, so only one item stays marked.
        if (oldValue is not null)
            oldValue.IsSelected = false;
        newValue.IsSelected = true;
        // The parameter fields are recreated from the new definition's defaults, and the point is
        // reset too, so earlier entries are dropped.
        RebuildFields();
        Compute();
    }

    partial void OnModeChanged(DistInputMode value)
    {
        // IsVariable and IsList are computed from Mode, so they are raised by hand for the view.
        OnPropertyChanged(nameof(IsVariable));
        OnPropertyChanged(nameof(IsList));
        Compute();
    }

    partial void OnFormChanged(DistForm value)
    {
        OnPropertyChanged(nameof(IsPd));
        OnPropertyChanged(nameof(IsCd));
        OnPropertyChanged(nameof(IsInverse));
        // The point field is rebuilt because its symbol and default change between a probability
        // (Inverse) and an x or k.
        RebuildInput();
        Compute();
    }

    /// <summary>
    /// Every edit of the pasted text re-evaluates the whole list.
    /// </summary>
    partial void OnListInputChanged(string value) => Compute();

    [RelayCommand]
    private void SelectDistribution(DistItem item) => Selected = item;

    [RelayCommand]
    private void SelectMode(DistInputMode mode) => Mode = mode;

    [RelayCommand]
    private void SelectForm(DistForm form) => Form = form;

    private void RebuildFields()
    {
        Parameters.Clear();
        // Each parameter keeps its definition's label and default and is given Compute, in the
        // argument order the engine functions expect.
        foreach (var p in Selected.Definition.Parameters)
            Parameters.Add(new StatField(p.Label, StatFieldKind.Scalar, [], 0, p.Default, null, Compute));
        RebuildInput();
    }

    private void RebuildInput()
    {
        Inputs.Clear();
        // The default point is 0.95 for Inverse, a probability, and 1 for PD and CD; any earlier
        // value is replaced.
        var point = Form == DistForm.Inverse ? 0.95m : 1m;
        Inputs.Add(new StatField(PointName, StatFieldKind.Scalar, [], 0, point, null, Compute));
    }

    /// <summary>The Statistics Dist tab's spec of the selected distribution, for the shared curve.</summary>
    private DistSpec Spec => new(Selected.Name, Selected.Definition.Key, Selected.Continuous,
        Selected.Definition.Parameters.Select(p => new StatFieldSpec(p.Label, StatFieldKind.Scalar, 0, p.Default)).ToList(), 0m);

    /// <summary>
    /// The function name is the distribution key plus this suffix. PD maps to &lt;key&gt;_pdf, CD
    /// to &lt;key&gt;_cdf, and anything else to &lt;key&gt;_quantile.
    /// </summary>
    private string Suffix => Form switch { DistForm.Pd => "_pdf", DistForm.Cd => "_cdf", _ => "_quantile" };

    /// <summary>
    /// The same label serves the list column header (called with the symbol) and the result card
    /// (called with the formatted point). For example, PD of a discrete distribution at 3 gives
    /// "P(X = 3)".
    /// </summary>
    private string FormLabel(string point) => Form switch
    {
        DistForm.Pd => Selected.Continuous ? $"f({point})" : $"P(X = {point})",
        DistForm.Cd => $"P(X ≤ {point})",
        _ => $"{StringTranslate.Tr("Inverse")} ({PointName} = {point})",
    };

    /// <summary>Evaluates the selected distribution and form and refreshes every pane.</summary>
    private void Compute()
    {
        // Without a point field there is nothing to evaluate, so every pane is left as it is.
        if (Inputs.Count == 0)
            return;
        var spec = Spec;
        // Uses ValueText, so the subline shows what was typed even when it is not a valid number.
        var parameterText = string.Join(", ", Parameters.Select(p => $"{p.Label} {p.ValueText}"));
        Subline = $"{Selected.Name} · {parameterText}";
        Meta = $"{(IsPd ? "PD" : IsCd ? "CD" : "Inverse")} · {(IsVariable ? StringTranslate.Tr("Variable") : StringTranslate.Tr("List"))}";
        InputHeading = IsVariable ? StringTranslate.Tr("Variable {0}", PointName) : StringTranslate.Tr("List of {0}", PointName);
        ListInputHeader = PointName;
        ListResultHeader = FormLabel(PointName);
        TraceTitle = StringTranslate.Tr("TRACE");
        ListRows.Clear();
        Variables.Clear();
        Working.Clear();
        // ClearError also hides the card and table, so each later branch must turn on the one it
        // fills.
        ClearError();
        ShowArea = false;
        TraceSegments = [];

        var parameters = Parameters.Select(p => p.Value).ToArray();
        // In List mode the point field is skipped because list tokens are parsed on their own. The
        // first flagged field, parameters before the point, is the one reported.
        var bad = Parameters.Concat(IsVariable ? Inputs : []).FirstOrDefault(f => f.Highlight);
        if (bad is not null)
        {
            Fail(StringTranslate.Tr("Not a number"), StringTranslate.Tr("{0} must be a number.", bad.Label), $"{bad.Label} = {bad.ValueText}");
            // No curve is drawn while a parameter is not a number.
            Plot = null;
            return;
        }
        // Parameters appear as variables only after passing the check.
        foreach (var p in Parameters)
            Variables.Add(new DistVariable(p.Label, string.Empty, StatFormat.Number(p.Value)));

        if (IsList)
            ComputeList(spec, parameters);
        else
            ComputeVariable(spec, parameters);
    }

    private void ComputeVariable(DistSpec spec, decimal[] parameters)
    {
        var point = Inputs[0].Value;
        // A call that succeeds but returns a non-decimal value is handled the same as a failure.
        var r = Call(spec.Key + Suffix, point, parameters);
        if (!r.Success || r.Value.Kind != ValueKind.Decimal)
        {
            Fail(StringTranslate.Tr("Cannot evaluate"), r.Error ?? StringTranslate.Tr("could not evaluate the distribution"),
                string.Join(", ", Parameters.Select(p => $"{p.Label} = {p.ValueText}")));
            // On failure the curve is still drawn with these parameters, but unshaded.
            Plot = StatDistViewModel.BuildCurve(_engine, spec, parameters, null);
            return;
        }
        var value = r.Value.AsDecimal;
        var pointText = StatFormat.Number(point);
        ShowResultCard = true;
        ResultIsGhost = false;
        ResultLabel = FormLabel(pointText);
        ResultText = StatFormat.Number(value);
        Variables.Add(new DistVariable(PointName, string.Empty, pointText));
        Variables.Add(new DistVariable("Ans", string.Empty, ResultText));
        Working.Add(new DistWorkingRow(CallText(spec, point, parameters), ResultText));

        // The curve is shaded up to x for CD, and up to the found x for Inverse (the area is then p).
        var x = Form == DistForm.Inverse ? value : point;
        // PD shades nothing. CD shades up to the point. Inverse shades up to the returned x, so
        // with p = 0.95 the area is P(X ≤ x) = 0.95.
        Plot = StatDistViewModel.BuildCurve(_engine, spec, parameters, Form == DistForm.Pd ? null : (double)x);
        if (Form != DistForm.Pd)
        {
            ShowArea = true;
            AreaLabel = $"P(X ≤ {StatFormat.Number(x)})";
            // The area is the computed probability for CD and the entered p for Inverse.
            AreaValue = StatFormat.Number(Form == DistForm.Inverse ? point : value);
        }
        // The trace always evaluates the _pdf function at the shaded x, whatever the form. A
        // failed or non-decimal result shows a dash.
        var density = Call(spec.Key + "_pdf", x, parameters);
        TraceSegments =
        [
            new TraceSegment(Selected.Continuous ? "x = " : "k = ", false),
            new TraceSegment(StatFormat.Number(x), true),
            new TraceSegment(Selected.Continuous ? "   f(x) = " : "   P(X = k) = ", false),
            new TraceSegment(density.Success && density.Value.Kind == ValueKind.Decimal ? StatFormat.Number(density.Value.AsDecimal) : "—", true),
        ];
    }

    private void ComputeList(DistSpec spec, decimal[] parameters)
    {
        // Commas, semicolons and any whitespace separate values, and empty entries are dropped, so
        // "1,, 2" gives two tokens.
        var tokens = ListInput.Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        // The unshaded curve is drawn before the empty check, so it appears even with nothing
        // pasted.
        Plot = StatDistViewModel.BuildCurve(_engine, spec, parameters, null);
        if (tokens.Length == 0)
        {
            // Nothing pasted yet: a dimmed card says what to do.
            ShowResultCard = true;
            ResultIsGhost = true;
            ResultLabel = ListResultHeader;
            ResultText = "—";
            ResultSub = StringTranslate.Tr("Paste values to evaluate.");
            return;
        }
        foreach (var token in tokens)
        {
            // A token that does not parse gets a "not a number" row but no working row, so
            // ListRows can outnumber Working.
            if (!StatField.TryParse(token, out var point))
            {
                ListRows.Add(new DistResultRow(token, StringTranslate.Tr("not a number")));
                continue;
            }
            var r = Call(spec.Key + Suffix, point, parameters);
            // A failed evaluation shows the engine's error text, or a dash when there is none.
            var text = r.Success && r.Value.Kind == ValueKind.Decimal ? StatFormat.Number(r.Value.AsDecimal) : r.Error ?? "—";
            ListRows.Add(new DistResultRow(StatFormat.Number(point), text));
            Working.Add(new DistWorkingRow(CallText(spec, point, parameters), text));
        }
        ShowResultTable = true;
        // The count is of all rows, including those that were not numbers.
        Variables.Add(new DistVariable(ListName, string.Empty, StringTranslate.Tr("{0} values", ListRows.Count)));
    }

    /// <summary>The call as the working shows it, e.g. <c>normal_cdf(1.96, 0, 1)</c>.</summary>
    private string CallText(DistSpec spec, decimal point, decimal[] parameters) =>
        $"{spec.Key}{Suffix}({string.Join(", ", parameters.Prepend(point).Select(p => StatFormat.Number(p)))})";

    private StatInvoke Call(string function, decimal point, decimal[] parameters)
    {
        // The point is the first argument, followed by the parameters in field order.
        var args = new List<Value> { StatisticsEngine.Number(point) };
        args.AddRange(parameters.Select(StatisticsEngine.Number));
        return _engine.Invoke(function, args);
    }

    private void ClearError()
    {
        HasError = false;
        // Clearing the error also hides both result views. Compute relies on this so that only the
        // branch that runs shows its view.
        ShowResultCard = false;
        ShowResultTable = false;
        ResultIsGhost = false;
        ResultSub = string.Empty;
        ErrorTitle = ErrorMessage = ErrorBadValue = string.Empty;
    }

    private void Fail(string title, string message, string badValue)
    {
        HasError = true;
        ShowResultCard = false;
        ShowResultTable = false;
        ErrorTitle = title;
        ErrorMessage = message;
        ErrorBadValue = badValue;
        // Only the value text is cleared. The label and the rest of the card are hidden rather
        // than reset.
        ResultText = string.Empty;
    }
}
