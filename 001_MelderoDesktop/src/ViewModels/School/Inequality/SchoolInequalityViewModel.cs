/*
 * Solves a typed inequality and turns the answer into observable rows for the view. Solve clears
 * every collection first, then SolveOne splits the text at its relation, parses both sides and
 * sends their difference to an absolute-value, rational, polynomial or numeric solver of
 * InequalitySolver. As side effects it adds a sign chart, critical-point chips, variables and
 * working. In compound mode two inequalities are solved and joined by intersection or union. Solve
 * keeps the result in _solution and the unknown in _variable, so ShowNotation can redraw the
 * interval, set and inequality forms when the region changes; a FormatException at any step
 * becomes the Error text.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Localisation;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Equations;
using Meldero.Engine.Leibniz.Inequalities;
using Meldero.Engine.Leibniz.Ir;

namespace Meldero.Desktop.ViewModels.School.Inequality;

/// <summary>
/// School's Inequality surface: a typed inequality (or a compound AND/OR of two) solved by
/// Leibniz's <see cref="InequalitySolver"/> in one of seven modes, with its sign chart, critical
/// points, the answer in interval, set and inequality notation, variables and working.
/// </summary>
public sealed partial class SchoolInequalityViewModel : SchoolToolViewModel
{
    public SchoolInequalityViewModel()
        : base(SchoolSurfaceKind.Inequality)
    {
    }

    /// <summary>
    /// Besides SelectMode, Solve also writes this for a non-compound input, replacing the chosen
    /// mode with the one detected from the text; the notifications keep the Is* flags in step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLinear), nameof(IsQuadratic), nameof(IsPolynomial), nameof(IsRational),
        nameof(IsAbsolute), nameof(IsCompound), nameof(IsNumeric))]
    private InequalityMode _mode;

    [ObservableProperty]
    private string _input = string.Empty;

    /// <summary>The compound's second inequality.</summary>
    [ObservableProperty]
    private string _secondInput = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAnd), nameof(IsOr))]
    private CompoundJoin _join;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUk), nameof(IsUs))]
    private NotationRegion _region = NotationRegion.Uk;

    /// <summary>
    /// Both range bounds are read only on the numeric path, through ReadNumber, so any text that
    /// reduces to a constant is accepted there.
    /// </summary>
    [ObservableProperty]
    private string _rangeLow = "-10";

    [ObservableProperty]
    private string _rangeHigh = "10";

    /// <summary>The answer in the region's default notation.</summary>
    [ObservableProperty]
    private string _solutionText = string.Empty;

    /// <summary>
    /// Any non-empty text here turns HasError on.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _error = string.Empty;

    public bool IsLinear => Mode == InequalityMode.Linear;
    public bool IsQuadratic => Mode == InequalityMode.Quadratic;
    public bool IsPolynomial => Mode == InequalityMode.Polynomial;
    public bool IsRational => Mode == InequalityMode.Rational;
    public bool IsAbsolute => Mode == InequalityMode.Absolute;
    public bool IsCompound => Mode == InequalityMode.Compound;
    public bool IsNumeric => Mode == InequalityMode.Numeric;
    public bool IsAnd => Join == CompoundJoin.And;
    public bool IsOr => Join == CompoundJoin.Or;
    public bool IsUk => Region == NotationRegion.Uk;
    public bool IsUs => Region == NotationRegion.Us;
    public bool HasError => Error.Length > 0;

    /// <summary>One sign chart per inequality solved (two for a compound).</summary>
    public ObservableCollection<SignChartVm> SignCharts { get; } = new();
    public ObservableCollection<CriticalChipVm> CriticalChips { get; } = new();
    public ObservableCollection<NotationRowVm> NotationRows { get; } = new();
    public ObservableCollection<InequalityVariableVm> Variables { get; } = new();
    public ObservableCollection<InequalityWorkingVm> Working { get; } = new();

    /// <summary>
    /// Kept so a region change can redraw the notation without solving again; Clear sets it back to
    /// null.
    /// </summary>
    private InequalitySolution? _solution;
    /// <summary>
    /// Set by every SolveOne from the first unknown of the parsed difference, falling back to "x";
    /// in a compound the second input's unknown is the one left here for the notation.
    /// </summary>
    private string _variable = "x";

    [RelayCommand]
    private void SelectMode(InequalityMode mode)
    {
        Mode = mode;
        // Results from the previous mode are dropped so they never show under the new mode's
        // controls.
        Clear();
    }

    [RelayCommand]
    private void SelectJoin(CompoundJoin join) => Join = join;

    [RelayCommand]
    private void SelectRegion(NotationRegion region)
    {
        Region = region;
        // Only the notation rows and SolutionText depend on the region, so charts, chips and
        // working stay as they are.
        if (_solution is not null)
            ShowNotation(_solution);
    }

    [RelayCommand]
    private void Solve()
    {
        Clear();
        try
        {
            var (first, firstMode) = SolveOne(Input);
            var solution = first;
            if (Mode == InequalityMode.Compound)
            {
                var (second, _) = SolveOne(SecondInput);
                // AND keeps the values both answers share and OR keeps those in either; each half
                // has already added its own chart and working.
                solution = Join == CompoundJoin.And ? InequalitySolver.Intersect(first, second) : InequalitySolver.Union(first, second);
                Working.Add(new InequalityWorkingVm("Join".Tr(), Join == CompoundJoin.And ? "AND: both hold (intersection)".Tr() : "OR: either holds (union)".Tr()));
            }
            else
                Mode = firstMode;
            _solution = solution;
            ShowNotation(solution);
            Working.Add(new InequalityWorkingVm("Intervals".Tr(), solution.Intervals.Count.ToString(CultureInfo.InvariantCulture)));
            if (solution.IsApproximate)
                Working.Add(new InequalityWorkingVm("Exactness".Tr(), "Approximate (numeric sweep)".Tr()));
        }
        catch (FormatException e)
        {
            // SolveOne reports bad text, extra unknowns and engine failures all as
            // FormatException, so its message becomes the visible error.
            Error = e.Message;
        }
    }

    private void Clear()
    {
        _solution = null;
        Error = string.Empty;
        SolutionText = string.Empty;
        SignCharts.Clear(); CriticalChips.Clear(); NotationRows.Clear(); Variables.Clear(); Working.Clear();
    }

    /// <summary>One inequality: which of the modes it is, the engine's answer, and its chart, chips and working.</summary>
    private (InequalitySolution Solution, InequalityMode Mode) SolveOne(string text)
    {
        // The default arm below maps every relation other than <, > and ≤ to Ge.
        if (!SchoolMathText.TrySplit(text, out var leftText, out var relation, out var rightText) || relation == "=")
            throw new FormatException("An inequality needs <, >, ≤ or ≥: '{0}'.".Tr(text.Trim()));
        var op = relation switch
        {
            "<" => InequalityOperator.Lt,
            ">" => InequalityOperator.Gt,
            "≤" => InequalityOperator.Le,
            _ => InequalityOperator.Ge,
        };
        var left = SchoolMathText.Parse(leftText);
        var right = SchoolMathText.Parse(rightText);
        // The difference is left − right, so every solver below answers "difference op 0";
        // ToPolynomial gives null when the difference is not polynomial, which leads to the
        // numeric sweep.
        var difference = SchoolMathText.Difference(left, right);
        var poly = SchoolMathText.ToPolynomial(difference);
        _variable = poly?.Variables.FirstOrDefault() ?? "x";
        if (poly is not null && poly.Variables.Count > 1)
            throw new FormatException("Use one unknown; this inequality has {0}.".Tr(string.Join(", ", poly.Variables)));

        EngineResult<InequalitySolution> result;
        InequalityMode mode;
        string label;
        // Numeric mode is the only mode that forces a path; otherwise the checks run in this
        // order: absolute value, a fraction on the left, a polynomial by degree, then the numeric
        // sweep as the last resort.
        if (Mode == InequalityMode.Numeric)
            (result, mode, label) = (Numeric(difference, op), InequalityMode.Numeric, "f(x)");
        else if (AbsoluteSides(left, right, ref op) is { } abs)
        {
            result = InequalitySolver.SolveAbsolute(Decimals(abs.Inside), (decimal)abs.Bound, op, withSteps: true);
            (mode, label) = (InequalityMode.Absolute, $"|f({_variable})| − {SchoolMathText.Format(abs.Bound)}");
        }
        else if (left is BinaryOperator { Op: "/" } fraction && Rational(fraction, right) is { } rational)
        {
            result = InequalitySolver.SolveRational(Decimals(rational.Numerator), Decimals(rational.Denominator), op, withSteps: true);
            (mode, label) = (InequalityMode.Rational, "p(x)/q(x)");
        }
        else if (poly is not null)
        {
            // Coefficients run from the highest power down, so for 2x + 1 < 5 the difference 2x −
            // 4 gives k = [2, −4] and SolveLinear(2, −4, Lt).
            var k = Decimals(poly);
            // A constant difference, such as 3 < 5, has nothing to solve for.
            if (poly.Degree == 0)
                throw new FormatException("The inequality has no unknown.".Tr());
            (result, mode) = poly.Degree switch
            {
                1 => (InequalitySolver.SolveLinear(k[0], k[1], op, withSteps: true), InequalityMode.Linear),
                2 => (InequalitySolver.SolveQuadratic(k[0], k[1], k[2], op, withSteps: true), InequalityMode.Quadratic),
                _ => (InequalitySolver.SolvePolynomial(k, op, withSteps: true), InequalityMode.Polynomial),
            };
            label = "f(x)";
            // Each coefficient is listed with its power, so k = [1, −5, 6] shows a2 = 1, a1 = −5
            // (flagged negative) and a0 = 6.
            for (var i = 0; i < k.Count; i++)
                Variables.Add(new InequalityVariableVm($"a{k.Count - 1 - i}", SchoolMathText.Format(k[i]), false, k[i] < 0));
        }
        else
            (result, mode, label) = (Numeric(difference, op), InequalityMode.Numeric, "f(x)");

        if (!result.IsSuccess)
            throw new FormatException("The engine could not solve it: {0}.".Tr(result.Error!.Code));
        var solution = result.Value;
        Working.Add(new InequalityWorkingVm("Mode".Tr(), mode.ToString().Tr()));
        Working.Add(new InequalityWorkingVm("Solved".Tr(), $"{label} {Symbol(op)} 0"));
        AddChart(text.Trim(), label, solution, op);
        // Numbering carries on from chips already present, so a compound's second inequality
        // continues x₃, x₄ after a first one with x₁ and x₂.
        var index = CriticalChips.Count + 1;
        foreach (var point in solution.CriticalPoints)
        {
            var value = Number(point.Value);
            CriticalChips.Add(new CriticalChipVm(point.Kind == CriticalPointKind.Pole ? $"{_variable} = {value}  " + "pole".Tr() : $"{_variable} = {value}", point.Kind == CriticalPointKind.Pole));
            Variables.Add(new InequalityVariableVm($"{_variable}{Subscript(index++)}", value, true, point.Probe < 0));
        }
        return (solution, mode);
    }

    /// <summary>
    /// The difference is bound to the current unknown and swept between the two range bounds; the
    /// answer is only as wide as that range.
    /// </summary>
    private EngineResult<InequalitySolution> Numeric(IrExpression difference, InequalityOperator op)
        => InequalitySolver.SolveNumericInRange(SchoolMathText.Bind(difference, _variable), ReadNumber(RangeLow), ReadNumber(RangeHigh), op, withSteps: true);

    /// <summary>|f| op k (or k op |f|, turned round): f's polynomial and the bound k.</summary>
    private static (SchoolPolynomial Inside, BigRational Bound)? AbsoluteSides(IrExpression left, IrExpression right, ref InequalityOperator op)
    {
        // When only the right side is an absolute value, the sides are swapped and the relation
        // mirrored, so 3 > |x − 1| becomes |x − 1| < 3.
        if (right is FunctionCall { Name: "abs" } && left is not FunctionCall { Name: "abs" })
        {
            (left, right) = (right, left);
            op = op switch
            {
                InequalityOperator.Lt => InequalityOperator.Gt,
                InequalityOperator.Gt => InequalityOperator.Lt,
                InequalityOperator.Le => InequalityOperator.Ge,
                _ => InequalityOperator.Le,
            };
        }
        if (left is not FunctionCall { Name: "abs" } call)
            return null;
        var inside = SchoolMathText.ToPolynomial(call.Args[0]);
        var bound = SchoolMathText.ToPolynomial(right);
        // Null unless both the inside and the other side are polynomial and the other side is a
        // constant, for example |x − 1| < 3 gives inside x − 1 and bound 3.
        return inside is null || bound is null || !bound.IsConstant ? null : (inside, bound.ConstantTerm);
    }

    /// <summary>p/q op c as (p − c·q)/q op 0.</summary>
    private static (SchoolPolynomial Numerator, SchoolPolynomial Denominator)? Rational(BinaryOperator fraction, IrExpression right)
    {
        // Example: x/(x − 1) > 2 gives p = x, q = x − 1 and c = 2, and the numerator p − c·q = −x
        // + 2 over x − 1.
        var p = SchoolMathText.ToPolynomial(fraction.Left);
        var q = SchoolMathText.ToPolynomial(fraction.Right);
        var c = SchoolMathText.ToPolynomial(right);
        // A constant denominator such as x/2 is left to the polynomial path.
        if (p is null || q is null || c is null || q.IsConstant)
            return null;
        return (p.Add(c.Multiply(q).Scale(BigRational.MinusOne)), q);
    }

    /// <summary>
    /// The powers are taken in _variable, so SolveOne sets that field before any coefficients are
    /// read.
    /// </summary>
    private IReadOnlyList<decimal> Decimals(SchoolPolynomial poly) => poly.Descending(_variable).Select(c => (decimal)c).ToList();

    private void AddChart(string title, string label, InequalitySolution solution, InequalityOperator op)
    {
        // The engine may return no chart, and then nothing is added.
        if (solution.SignChart.Count == 0)
            return;
        // The header row shows each interval between critical points, always in round brackets and
        // to four places, marked with whether it satisfies the relation.
        var header = solution.SignChart.Select(i => new SignChartHeaderVm(IntervalText(i.Lo, i.Hi), i.Satisfies)).ToList();
        var signs = solution.SignChart.Select(i => new SignChartCellVm(i.Sign > 0 ? "+" : i.Sign < 0 ? "−" : "0", i.Satisfies, i.Sign > 0, i.Sign < 0)).ToList();
        var holds = solution.SignChart.Select(i => new SignChartCellVm(i.Satisfies ? "✓" : "✗", i.Satisfies, false, false)).ToList();
        SignCharts.Add(new SignChartVm(title, header,
            [new SignChartRowVm("sign of " + label, signs), new SignChartRowVm($"{Symbol(op)} 0 ?", holds)]));
    }

    private void ShowNotation(InequalitySolution solution)
    {
        NotationRows.Clear();
        var x = _variable;
        string interval, set, inequality;
        if (solution.Intervals.Count == 0)
            (interval, set, inequality) = ("∅", "∅", "no real {0}".Tr(x));
        else
        {
            // Unbounded ends always use round brackets, so Lo = 2 closed with no Hi gives [2, ∞),
            // and several intervals are joined with ∪.
            interval = string.Join(" ∪ ", solution.Intervals.Select(i =>
                (i.Lo is null || i.LoOpen ? "(" : "[") + (i.Lo is null ? "−∞" : Number(i.Lo)) + ", " + (i.Hi is null ? "∞" : Number(i.Hi)) + (i.Hi is null || i.HiOpen ? ")" : "]")));
            inequality = string.Join(" " + "or".Tr() + " ", solution.Intervals.Select(i => Condition(i, x)));
            // The set-builder separator is ":" for the UK and "|" for the US.
            set = "{" + x + (Region == NotationRegion.Uk ? " : " : " | ") + inequality + "}";
            // For all reals the set and condition forms become ℝ and "all real x", while the
            // interval form stays (−∞, ∞).
            if (solution.Classification == InequalityClass.AllReals)
                (set, inequality) = ("ℝ", "all real {0}".Tr(x));
        }
        var uk = Region == NotationRegion.Uk;
        // The IsDefault flag marks the inequality row for the UK and the interval row for the US,
        // matching SolutionText below.
        NotationRows.Add(new NotationRowVm("Inequality".Tr(), "as a condition on {0}".Tr(x), inequality, uk));
        NotationRows.Add(new NotationRowVm("Interval".Tr(), "( ) open, [ ] closed".Tr(), interval, !uk));
        NotationRows.Add(new NotationRowVm("Set".Tr(), "set-builder".Tr(), set, false));
        SolutionText = uk ? inequality : interval;
    }

    /// <summary>
    /// Examples: Lo = 2 closed and no Hi gives "x ≥ 2"; no Lo and Hi = 3 open gives "x &lt; 3";
    /// both give "2 ≤ x &lt; 3".
    /// </summary>
    private static string Condition(SolutionInterval i, string x)
    {
        var lo = i.Lo is null ? null : Number(i.Lo) + (i.LoOpen ? " < " : " ≤ ");
        var hi = i.Hi is null ? null : (i.HiOpen ? " < " : " ≤ ") + Number(i.Hi);
        return lo is null && hi is null ? "all real {0}".Tr(x)
            : lo is null ? x + hi
            : hi is null ? x + (i.LoOpen ? " > " : " ≥ ") + Number(i.Lo!)
            : lo + x + hi;
    }

    private static string IntervalText(decimal? lo, decimal? hi)
        => $"({(lo is null ? "−∞" : SchoolMathText.Format(lo.Value, 4))}, {(hi is null ? "∞" : SchoolMathText.Format(hi.Value, 4))})";

    /// <summary>
    /// Exact values keep their own text, with the hyphen turned into a minus sign; other values are
    /// rounded to four places.
    /// </summary>
    private static string Number(SolvedNumber n) => n.HasExact ? n.ExactDisplay.Replace('-', '−') : SchoolMathText.Format(n.Decimal, 4);

    private static string Symbol(InequalityOperator op) => op switch
    {
        InequalityOperator.Lt => "<",
        InequalityOperator.Gt => ">",
        InequalityOperator.Le => "≤",
        _ => "≥",
    };

    /// <summary>
    /// The text is parsed as an expression, so "1/2" or "-2*5" pass as long as they reduce to a
    /// constant.
    /// </summary>
    private static decimal ReadNumber(string text)
    {
        var p = SchoolMathText.ToPolynomial(SchoolMathText.Parse(text));
        if (p is null || !p.IsConstant)
            throw new FormatException("'{0}' is not a number.".Tr(text));
        return (decimal)p.ConstantTerm;
    }

    /// <summary>
    /// Each digit is mapped to its subscript glyph, so 12 becomes ₁₂.
    /// </summary>
    private static string Subscript(int i) => string.Concat(i.ToString(CultureInfo.InvariantCulture).Select(d => "₀₁₂₃₄₅₆₇₈₉"[d - '0']));
}

/// <summary>
/// One chart per solved inequality; its rows hold the signs of the difference and whether each
/// interval satisfies the relation, one cell per header column.
/// </summary>
public sealed class SignChartVm(string title, IReadOnlyList<SignChartHeaderVm> header, IReadOnlyList<SignChartRowVm> rows)
{
    public string Title { get; } = title;
    public IReadOnlyList<SignChartHeaderVm> Header { get; } = header;
    public IReadOnlyList<SignChartRowVm> Rows { get; } = rows;
}

public sealed class SignChartHeaderVm(string label, bool satisfies)
{
    public string Label { get; } = label;
    public bool Satisfies { get; } = satisfies;
}

public sealed class SignChartRowVm(string label, IReadOnlyList<SignChartCellVm> cells)
{
    public string Label { get; } = label;
    public IReadOnlyList<SignChartCellVm> Cells { get; } = cells;
}

/// <summary>
/// The sign row sets the positive or negative flag; the check-mark row leaves both false.
/// </summary>
public sealed class SignChartCellVm(string text, bool satisfies, bool isPositive, bool isNegative)
{
    public string Text { get; } = text;
    public bool Satisfies { get; } = satisfies;
    public bool IsPositive { get; } = isPositive;
    public bool IsNegative { get; } = isNegative;
}

/// <summary>
/// The pole flag marks a critical point the engine classed as a pole.
/// </summary>
public sealed class CriticalChipVm(string label, bool pole)
{
    public string Label { get; } = label;
    public bool Pole { get; } = pole;
}

/// <summary>
/// IsDefault marks the row shown as the main answer for the current region.
/// </summary>
public sealed class NotationRowVm(string name, string caption, string value, bool isDefault)
{
    public string Name { get; } = name;
    public string Caption { get; } = caption;
    public string Value { get; } = value;
    public bool IsDefault { get; } = isDefault;
}

/// <summary>
/// Accent is true for critical points and false for polynomial coefficients; the negative flag
/// colours negative values.
/// </summary>
public sealed class InequalityVariableVm(string name, string value, bool accent, bool negative)
{
    public string Name { get; } = name;
    public string Value { get; } = value;
    public bool Accent { get; } = accent;
    public bool Negative { get; } = negative;
}

/// <summary>
/// One label and value line of the working shown under the answer.
/// </summary>
public sealed class InequalityWorkingVm(string label, string value)
{
    public string Label { get; } = label;
    public string Value { get; } = value;
}
