/*
 * Solves four kinds of equations, one per tab: a linear system by row operations, a quadratic
 * through its discriminant, a polynomial's roots, and f(x) = 0 numerically. Solve clears every
 * output collection and dispatches on Tab. It turns any FormatException into a warning verdict and
 * finally aligns each root's Exact flag with DisplayMode. Typed equations are read with
 * SchoolMathText as left side minus right side, usually as a polynomial. A linear system is built
 * into an augmented BigRational matrix from the typed lines or the grid. EquationSolver.RowReduce
 * supplies the step cards, CasSolve supplies the answer, and EquationSolver.Check supplies the
 * checks. The grid and the typed lines are kept in step with the number of unknowns.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Localisation;
using Meldero.Engine.Leibniz.Cas.Ir;
using Meldero.Engine.Leibniz.Cas.Operations;
using Meldero.Engine.Leibniz.Equations;
using B = Meldero.Engine.Leibniz.Cas.Ir.CasBuilder;

namespace Meldero.Desktop.ViewModels.School.Equation;

/// <summary>
/// School's Equation surface: a linear system (augmented grid or typed lines) solved by row
/// operations, a quadratic with its discriminant, a polynomial's roots, and f(x) = 0 numerically,
/// each with its steps, checks, variables and working.
/// </summary>
public sealed partial class SchoolEquationViewModel : SchoolToolViewModel
{
    /// <summary>
    /// Grid entry names its unknowns from this array, so the grid supports at most three unknowns.
    /// </summary>
    private static readonly string[] UnknownNames = ["x", "y", "z"];

    public SchoolEquationViewModel()
        : base(SchoolSurfaceKind.Equation)
    {
        // Typed entry starts with two empty numbered lines.
        TypedLines.Add(new LinearTypedLineVm(string.Empty) { Ordinal = 1 });
        TypedLines.Add(new LinearTypedLineVm(string.Empty) { Ordinal = 2 });
        // Empty rows make every cell of the starting 2 × 3 grid zero.
        FillGrid(2, []);
    }

    /// <summary>
    /// Changing the tab raises every flag that depends on it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLinear), nameof(IsQuadratic), nameof(IsPolynomial), nameof(IsNumeric), nameof(UseSurdLeft), nameof(IsGridEntry), nameof(IsSingleEquation))]
    private EquationTab _tab;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UseSurdLeft), nameof(IsGridEntry))]
    private EquationEntryMode _entryMode = EquationEntryMode.Type;

    /// <summary>
    /// Set by FillGrid, and read by grid-mode solving for the size of the matrix.
    /// </summary>
    [ObservableProperty]
    private int _linearUnknowns = 2;

    /// <summary>The single equation of the Quadratic, Polynomial and Numeric tabs.</summary>
    [ObservableProperty]
    private string _equationText = string.Empty;

    /// <summary>The equation(s) last solved, written out.</summary>
    [ObservableProperty]
    private string _expression = string.Empty;

    /// <summary>
    /// Used only when no guess is typed: Auto scans [−10, 10] and Manual reads the range fields.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsManualRange), nameof(IsAutoScan))]
    private NumericScanMode _scanMode;

    [ObservableProperty]
    private string _rangeLow = "-10";

    [ObservableProperty]
    private string _rangeHigh = "10";

    /// <summary>A starting guess for Newton; empty scans the range.</summary>
    [ObservableProperty]
    private string _guess = string.Empty;

    /// <summary>
    /// Flipped by ToggleDisplay and copied into every root's Exact flag.
    /// </summary>
    [ObservableProperty]
    private NumberDisplayMode _displayMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVerdict))]
    private EquationVerdictVm? _verdict;

    public bool IsLinear => Tab == EquationTab.Linear;
    public bool IsQuadratic => Tab == EquationTab.Quadratic;
    public bool IsPolynomial => Tab == EquationTab.Polynomial;
    public bool IsNumeric => Tab == EquationTab.Numeric;
    public bool IsSingleEquation => !IsLinear;
    public bool IsManualRange => ScanMode == NumericScanMode.Manual;
    public bool IsAutoScan => ScanMode == NumericScanMode.Auto;
    public bool HasVerdict => Verdict is not null;

    /// <summary>Typed entry of the linear system: the numbered equations show instead of the grid.</summary>
    public bool UseSurdLeft => IsLinear && EntryMode == EquationEntryMode.Type;
    /// <summary>
    /// Grid entry applies only to the Linear tab.
    /// </summary>
    public bool IsGridEntry => IsLinear && EntryMode == EquationEntryMode.Grid;

    /// <summary>The numbered, editable equations of the typed entry.</summary>
    public ObservableCollection<LinearTypedLineVm> TypedLines { get; } = new();
    /// <summary>
    /// The same collection as TypedLines, shown in the single column that SurdColumns gives.
    /// </summary>
    public ObservableCollection<LinearTypedLineVm> SurdCells => TypedLines;
    public int SurdColumns => 1;

    /// <summary>The augmented coefficient grid, row by row (unknowns then the right-hand side).</summary>
    public ObservableCollection<LinearCellVm> LinearGrid { get; } = new();

    public ObservableCollection<EquationStepVm> Steps { get; } = new();
    public ObservableCollection<EquationRootVm> Roots { get; } = new();
    public ObservableCollection<DiscriminantChipVm> DiscriminantChips { get; } = new();
    public ObservableCollection<NumericRootVm> NumericRoots { get; } = new();
    public ObservableCollection<IterationRowVm> IterationRows { get; } = new();
    public ObservableCollection<EquationCheckVm> Checks { get; } = new();
    public ObservableCollection<EquationVariableVm> Variables { get; } = new();
    public ObservableCollection<EquationWorkingVm> Working { get; } = new();

    [RelayCommand]
    private void SelectTab(EquationTab tab)
    {
        // The expression and all results are cleared, but the typed equation text is kept.
        Tab = tab;
        Expression = string.Empty;
        Clear();
    }

    [RelayCommand]
    private void SelectEntryMode(EquationEntryMode mode) => EntryMode = mode;

    [RelayCommand]
    private void SelectScanMode(NumericScanMode mode) => ScanMode = mode;

    /// <summary>Two or three unknowns: the grid and the typed lines grow or shrink to match.</summary>
    [RelayCommand]
    private void SetUnknowns(int count)
    {
        // Values are read from the old grid before FillGrid clears it. Going from 2 to 3 unknowns,
        // CellValue(r, 3, 3) finds row r's augment cell, so the old right-hand side moves to
        // column 3. Column 2 finds no non-augment cell and becomes zero.
        var rows = Enumerable.Range(0, count).Select(r => Enumerable.Range(0, count + 1)
            .Select(c => CellValue(r, c, count)).ToArray()).ToArray();
        FillGrid(count, rows);
        // Lines are added with the next ordinal or removed from the end, and the kept lines keep
        // their text.
        while (TypedLines.Count < count)
            TypedLines.Add(new LinearTypedLineVm(string.Empty) { Ordinal = TypedLines.Count + 1 });
        while (TypedLines.Count > count)
            TypedLines.RemoveAt(TypedLines.Count - 1);
    }

    [RelayCommand]
    private void ToggleDisplay()
    {
        // Only the display changes; nothing is solved again.
        DisplayMode = DisplayMode == NumberDisplayMode.Exact ? NumberDisplayMode.Decimal : NumberDisplayMode.Exact;
        foreach (var root in Roots)
            root.Exact = DisplayMode == NumberDisplayMode.Exact;
    }

    [RelayCommand]
    private void Solve()
    {
        // Clearing first means a solve that throws leaves only its verdict, never stale results.
        Clear();
        try
        {
            switch (Tab)
            {
                case EquationTab.Linear: SolveLinear(); break;
                case EquationTab.Quadratic: SolveQuadratic(); break;
                case EquationTab.Polynomial: SolvePolynomial(); break;
                default: SolveNumeric(); break;
            }
        }
        catch (FormatException e)
        {
            // Only FormatException becomes a verdict, with its message as the detail. Other
            // exceptions pass on to the caller.
            Verdict = new EquationVerdictVm(VerdictTone.Warn, "The equation cannot be read".Tr(), e.Message);
        }
        // Roots are created exact, so this applies the current mode to them.
        foreach (var root in Roots)
            root.Exact = DisplayMode == NumberDisplayMode.Exact;
    }

    private void Clear()
    {
        Verdict = null;
        Steps.Clear(); Roots.Clear(); DiscriminantChips.Clear(); NumericRoots.Clear();
        IterationRows.Clear(); Checks.Clear(); Variables.Clear(); Working.Clear();
    }

    // ── linear ─────────────────────────────────────────────────────────────

    private void SolveLinear()
    {
        BigRational[,] m;
        string[] names;
        if (EntryMode == EquationEntryMode.Type)
        {
            // Blank lines are skipped, and each remaining line becomes the polynomial of its left
            // side minus its right side.
            var polys = TypedLines.Where(l => l.Text.Trim().Length > 0).Select(l => ReadEquation(l.Text)).ToList();
            if (polys.Count == 0)
                throw new FormatException("Type at least one equation.".Tr());
            // Degree above 1 rejects squares and products such as x² or xy.
            if (polys.Any(p => p.Degree > 1))
                throw new FormatException("Each equation must be linear: no powers or products of unknowns.".Tr());
            // The unknowns are the sorted union over all equations, so the column order does not
            // depend on the order they were typed in.
            names = polys.SelectMany(p => p.Variables).Distinct().Order().ToArray();
            if (names.Length == 0)
                throw new FormatException("The equations have no unknown.".Tr());
            // One row per equation, which can differ from the number of unknowns.
            m = new BigRational[polys.Count, names.Length + 1];
            for (var r = 0; r < polys.Count; r++)
            {
                for (var c = 0; c < names.Length; c++)
                    m[r, c] = polys[r].Linear(names[c]);
                // The polynomial equals zero, so the right-hand side is minus its constant. 2x +
                // 3y − 7 = 0 becomes the row [2, 3, 7].
                m[r, names.Length] = -polys[r].ConstantTerm;
            }
            // The grid is always square plus one column, so it is updated only when there are as
            // many equations as unknowns.
            if (names.Length == polys.Count)
                FillGrid(names.Length, Enumerable.Range(0, polys.Count).Select(r => Enumerable.Range(0, names.Length + 1).Select(c => m[r, c]).ToArray()).ToArray());
        }
        else
        {
            var n = LinearUnknowns;
            names = UnknownNames[..n];
            m = new BigRational[n, n + 1];
            foreach (var cell in LinearGrid)
            {
                // An empty cell counts as 0, and any cell that is not a constant stops the solve.
                var p = SchoolMathText.ToPolynomial(SchoolMathText.Parse(cell.Text.Length == 0 ? "0" : cell.Text));
                if (p is null || !p.IsConstant)
                    throw new FormatException("Cell R{0}C{1} is not a number.".Tr(cell.Row + 1, cell.Col + 1));
                m[cell.Row, cell.Col] = p.ConstantTerm;
            }
        }

        int rows = m.GetLength(0), unknowns = names.Length;
        // All equations are written on one line, separated by three spaces.
        Expression = string.Join("   ", Enumerable.Range(0, rows).Select(r => WriteRow(m, r, names)));
        Steps.Add(new EquationStepVm("1", "Augmented matrix".Tr(), string.Empty, Matrix(m)));
        // The reduced matrix is discarded. Only the operations are shown, and the answer comes
        // from the CAS.
        var (_, ops) = EquationSolver.RowReduce(m);
        // Each operation adds a numbered card with the matrix after it, its minus signs changed to
        // the typographic sign.
        foreach (var op in ops)
            Steps.Add(new EquationStepVm((Steps.Count + 1).ToString(CultureInfo.InvariantCulture), op.Detail, string.Empty,
                new EquationMatrixVm(op.MatrixAfter.SelectMany(r => r).Select(v => new MatrixCellVm(v.ExactDisplay.Replace('-', '−'), v.Exact.Sign < 0)).ToList(), unknowns + 1)));

        // The answer is the CAS's: each row Σ cᵢ·vᵢ − b = 0, solved exactly.
        var equations = Enumerable.Range(0, rows).Select(r => B.Subtract(
            B.Sum(Enumerable.Range(0, unknowns).Select(c => B.Product(B.Rational(m[r, c]), B.Symbol(names[c])))),
            B.Rational(m[r, unknowns]))).ToList();
        Working.Add(new EquationWorkingVm("Unknowns".Tr(), string.Join(", ", names)));
        Working.Add(new EquationWorkingVm("Row operations".Tr(), ops.Count.ToString(CultureInfo.InvariantCulture)));
        try
        {
            // A unique solution is expected to assign each unknown an exact rational.
            var solution = CasSolve.SolveLinearSystem(equations, names);
            var values = names.Select(v => ((CasRational)solution.Assignments[v]).Value).ToList();
            for (var c = 0; c < unknowns; c++)
                Variables.Add(new EquationVariableVm(names[c], SchoolMathText.Format(values[c]), true, values[c].Sign < 0));
            // Check numbers equations from 1, hence the −1 used to index the matrix row.
            foreach (var check in EquationSolver.Check(m, values))
                Checks.Add(new EquationCheckVm(Substituted(m, check.EquationIndex - 1, values), check.Rhs.ExactDisplay.Replace('-', '−'), check.Satisfied));
            Steps.Add(new EquationStepVm((Steps.Count + 1).ToString(CultureInfo.InvariantCulture), "Read off the solution".Tr(),
                string.Join(",  ", Variables.Select(v => $"{v.Name} = {v.Value}")), null));
            Verdict = new EquationVerdictVm(VerdictTone.Good, "One solution".Tr(), string.Join(",  ", Variables.Select(v => $"{v.Name} = {v.Value}")));
            Working.Add(new EquationWorkingVm("Class".Tr(), "Unique".Tr()));
        }
        catch (CasSolve.NoSolutionException)
        {
            // An inconsistent system gives a warning, with no variables and no checks.
            Verdict = new EquationVerdictVm(VerdictTone.Warn, "No solution".Tr(), "A row reduces to 0 = a non-zero number: the equations contradict each other.".Tr());
            Working.Add(new EquationWorkingVm("Class".Tr(), "Inconsistent".Tr()));
        }
        catch (CasSolve.UnsolvableException)
        {
            // A dependent system is shown as information, not as a failure.
            Verdict = new EquationVerdictVm(VerdictTone.Info, "Infinitely many solutions".Tr(),
                "A row reduces to 0 = 0: fewer independent equations than unknowns, so one unknown is free.".Tr());
            Working.Add(new EquationWorkingVm("Class".Tr(), "Dependent".Tr()));
        }
    }

    // ── quadratic and polynomial ───────────────────────────────────────────

    private void SolveQuadratic()
    {
        // ReadSingle rejects more than one unknown.
        var (poly, x) = ReadSingle();
        if (poly.Degree != 2)
            throw new FormatException("A quadratic has x² as its highest power; this one has degree {0}.".Tr(poly.Degree));
        // The coefficients come highest power first. For 2x² − 3x + 1, a = 2, b = −3, c = 1 and D
        // = 9 − 8 = 1.
        var k = poly.Descending(x);
        BigRational a = k[0], b = k[1], c = k[2];
        var d = b * b - 4 * a * c;
        Variables.Add(new EquationVariableVm("a", SchoolMathText.Format(a), false, a.Sign < 0));
        Variables.Add(new EquationVariableVm("b", SchoolMathText.Format(b), false, b.Sign < 0));
        Variables.Add(new EquationVariableVm("c", SchoolMathText.Format(c), false, c.Sign < 0));
        Variables.Add(new EquationVariableVm("D", SchoolMathText.Format(d), true, d.Sign < 0));
        // The sign of D turns on exactly one of the three chips.
        DiscriminantChips.Add(new DiscriminantChipVm(d.Sign > 0, "D > 0", "Two real roots".Tr()));
        DiscriminantChips.Add(new DiscriminantChipVm(d.Sign == 0, "D = 0", "One repeated root".Tr()));
        DiscriminantChips.Add(new DiscriminantChipVm(d.Sign < 0, "D < 0", "No real roots".Tr()));
        Steps.Add(new EquationStepVm("1", "Read a, b and c".Tr(), $"a = {Fmt(a)},  b = {Fmt(b)},  c = {Fmt(c)}", null));
        // A negative 4ac is put in brackets, so c = −2 with a = 1 shows as "− (−8)".
        Steps.Add(new EquationStepVm("2", "Discriminant".Tr(), $"D = b² − 4ac = {Fmt(b * b)} − {Paren(4 * a * c)} = {Fmt(d)}", null));
        Steps.Add(new EquationStepVm("3", "Quadratic formula".Tr(), $"{x} = (−b ± √D) / 2a", null));

        // The square root of |D| is split into a rational part and a square-free surd. In the
        // example above, D = 1 gives root 1 and surd 1.
        var (root, surd, coefficient) = SquareRoot(BigRational.Abs(d));
        var mid = -b / (2 * a);
        // Dividing by |2a| keeps half positive, so x₁ = mid − half is never above x₂. In the
        // example, mid = 3/4 and half = 1/4, giving x₁ = 1/2 and x₂ = 1.
        var half = root / BigRational.Abs(2 * a);
        var halfSurd = coefficient / BigRational.Abs(2 * a);
        // A zero discriminant gives one root, marked with multiplicity 2.
        if (d.Sign == 0)
            Roots.Add(EquationRootVm.Rational($"{x}", mid, 2));
        else if (d.Sign > 0 && surd == 1)
        {
            Roots.Add(EquationRootVm.Rational($"{x}₁", mid - half, 1));
            Roots.Add(EquationRootVm.Rational($"{x}₂", mid + half, 1));
        }
        else if (d.Sign > 0)
        {
            // For an irrational root the decimal comes from doubles and the exact form from
            // SurdText. D = 8 gives 2√2.
            var approx = (double)halfSurd * Math.Sqrt((double)surd);
            Roots.Add(EquationRootVm.Text($"{x}₁", SurdText(mid, "−", halfSurd, surd), (double)mid - approx));
            Roots.Add(EquationRootVm.Text($"{x}₂", SurdText(mid, "+", halfSurd, surd), (double)mid + approx));
        }
        else
        {
            // For a negative D the imaginary part is half, or k√m when D is not a square. The
            // texts are built directly, so no fraction is stacked.
            var im = surd == 1 ? Fmt(half) : SurdText(BigRational.Zero, "+", halfSurd, surd);
            var imDecimal = SchoolMathText.Format((decimal)((double)halfSurd * Math.Sqrt((double)surd)), 4);
            foreach (var (label, sign) in new[] { ("₁", "−"), ("₂", "+") })
                Roots.Add(new EquationRootVm($"{x}{label}", $"{(mid.Sign == 0 ? "" : Fmt(mid) + " ")}{sign} {im}i",
                    $"{(mid.Sign == 0 ? "" : SchoolMathText.Format((decimal)mid, 4) + " ")}{sign} {imDecimal}i", null, null, false, null));
        }
        Steps.Add(new EquationStepVm("4", "Roots".Tr(), string.Join("   ", Roots.Select(r => $"{r.Label} = {r.ExactText}")), null));
        Verdict = new EquationVerdictVm(d.Sign < 0 ? VerdictTone.Info : VerdictTone.Good,
            d.Sign > 0 ? "Two real roots".Tr() : d.Sign == 0 ? "One repeated root".Tr() : "Two complex roots".Tr(),
            "D = {0}".Tr(Fmt(d)));
        Working.Add(new EquationWorkingVm("Degree".Tr(), "2"));
    }

    private void SolvePolynomial()
    {
        var (poly, x) = ReadSingle();
        if (poly.Degree < 1)
            throw new FormatException("The equation has no unknown.".Tr());
        var k = poly.Descending(x);
        // Coefficients are named by their power, so a cubic gives a3, a2, a1, a0.
        for (var i = 0; i < k.Count; i++)
            Variables.Add(new EquationVariableVm($"a{k.Count - 1 - i}", SchoolMathText.Format(k[i]), false, k[i].Sign < 0));
        var roots = EquationSolver.SolvePolynomial(k);
        var index = 1;
        foreach (var r in roots)
        {
            var label = $"{x}{Subscript(index++)}";
            // Complex roots are shown to 4 places, with the sign taken from the imaginary part and
            // its magnitude printed after it.
            if (!r.IsReal)
            {
                var sign = r.ImaginaryPart < 0 ? "−" : "+";
                var text = $"{SchoolMathText.Format(r.RealPart, 4)} {sign} {SchoolMathText.Format(Math.Abs(r.ImaginaryPart), 4)}i";
                Roots.Add(new EquationRootVm(label, text, text, null, null, false, r.Multiplicity > 1 ? $"×{r.Multiplicity}" : null));
            }
            else if (r.Real!.HasExact)
                Roots.Add(EquationRootVm.Rational(label, r.Real.Exact, r.Multiplicity));
            else
                Roots.Add(EquationRootVm.Text(label, SchoolMathText.Format(r.RealPart, 6), (double)r.RealPart, r.Multiplicity));
        }
        // This counts distinct exact roots, while the verdict's real count below adds
        // multiplicities.
        var exact = roots.Count(r => r.IsReal && r.Real!.HasExact);
        Steps.Add(new EquationStepVm("1", "Rational root test".Tr(), "{0} rational root(s) found and divided out".Tr(exact), null));
        if (exact < roots.Count)
            Steps.Add(new EquationStepVm("2", "Remaining factor".Tr(), "Solved numerically: {0} root(s)".Tr(roots.Count - exact), null));
        var real = roots.Where(r => r.IsReal).Sum(r => r.Multiplicity);
        // The verdict is Good when there is at least one real root and Info when there is none.
        Verdict = new EquationVerdictVm(real > 0 ? VerdictTone.Good : VerdictTone.Info,
            "{0} real root(s)".Tr(real), "Degree {0}: {0} roots counted with multiplicity".Tr(poly.Degree));
        Working.Add(new EquationWorkingVm("Degree".Tr(), poly.Degree.ToString(CultureInfo.InvariantCulture)));
    }

    // ── numeric ────────────────────────────────────────────────────────────

    private void SolveNumeric()
    {
        // Text without '=' is read as the expression = 0.
        var (left, right) = Split(EquationText);
        var difference = SchoolMathText.Difference(SchoolMathText.Parse(left), SchoolMathText.Parse(right));
        // The unknown is the first variable when the difference is a polynomial, otherwise x.
        var x = SchoolMathText.ToPolynomial(difference)?.Variables.FirstOrDefault() ?? "x";
        var f = SchoolMathText.Bind(difference, x);
        Expression = EquationText;

        Meldero.Engine.Leibniz.EngineResult<NumericSolution> result;
        if (Guess.Trim().Length > 0)
        {
            result = NumericEquationSolver.SolveFromGuess(f, ReadNumber(Guess), true, CancellationToken.None);
            Working.Add(new EquationWorkingVm("Method".Tr(), "Newton from {0}".Tr(Guess.Trim())));
        }
        else
        {
            // With no guess, the range defaults to [−10, 10] and Manual mode replaces it with the
            // typed bounds.
            decimal lo = -10m, hi = 10m;
            if (ScanMode == NumericScanMode.Manual)
            {
                lo = ReadNumber(RangeLow);
                hi = ReadNumber(RangeHigh);
            }
            result = NumericEquationSolver.AutoScan(f, lo, hi, 400, CancellationToken.None);
            Working.Add(new EquationWorkingVm("Method".Tr(), "Sign-change scan on [{0}, {1}]".Tr(SchoolMathText.Format(lo), SchoolMathText.Format(hi))));
        }
        // An unsuccessful result ends with a warning and no roots or table.
        if (!result.IsSuccess)
        {
            Verdict = new EquationVerdictVm(VerdictTone.Warn, "No root found".Tr(), "Newton did not converge from this guess.".Tr());
            return;
        }
        var roots = result.Value.Roots;
        var index = 1;
        foreach (var root in roots)
        {
            var label = $"{x}{Subscript(index++)}";
            // The residual is shown in scientific notation with up to two decimals and the
            // iterations as a count.
            NumericRoots.Add(new NumericRootVm(label, SchoolMathText.Format(root.X, 10), root.Residual.ToString("0.##E+0", CultureInfo.InvariantCulture), root.Iterations.ToString(CultureInfo.InvariantCulture)));
            Roots.Add(EquationRootVm.Text(label, SchoolMathText.Format(root.X, 4), (double)root.X));
        }

        // The iteration table: Newton's path to the first root (from the guess, or from its scan bracket).
        var trace = result.Value.ResidualSummary;
        // When the result carries no trace, Newton is run again from the first root's lower
        // bracket bound so the table still has rows.
        if (trace.Count == 0 && roots.Count > 0)
        {
            var newton = NumericEquationSolver.SolveFromGuess(f, roots[0].BracketLo, true, CancellationToken.None);
            if (newton.IsSuccess)
                trace = newton.Value.ResidualSummary;
        }
        foreach (var step in trace)
            IterationRows.Add(new IterationRowVm(step.Index.ToString(CultureInfo.InvariantCulture), SchoolMathText.Format(step.X, 10), step.FX.ToString("0.####E+0", CultureInfo.InvariantCulture)));

        // A run that succeeds with zero roots gives an information verdict, not a warning.
        Verdict = roots.Count == 0
            ? new EquationVerdictVm(VerdictTone.Info, "No root in the range".Tr(), "f(x) does not change sign there; try another range or a guess.".Tr())
            : new EquationVerdictVm(VerdictTone.Good, "{0} root(s) found".Tr(roots.Count), string.Join(",  ", Roots.Select(r => $"{r.Label} ≈ {r.DecimalText}")));
        Working.Add(new EquationWorkingVm("Roots".Tr(), roots.Count.ToString(CultureInfo.InvariantCulture)));
    }

    // ── helpers ────────────────────────────────────────────────────────────

    private (SchoolPolynomial Poly, string X) ReadSingle()
    {
        // The expression is set before parsing, so the typed text shows even when reading fails.
        Expression = EquationText;
        var poly = ReadEquation(EquationText);
        if (poly.Variables.Count > 1)
            throw new FormatException("Use one unknown; this equation has {0}.".Tr(string.Join(", ", poly.Variables)));
        // A constant equation has no variables and falls back to x. The degree checks of the
        // callers then reject it.
        return (poly, poly.Variables.FirstOrDefault() ?? "x");
    }

    private static SchoolPolynomial ReadEquation(string text)
    {
        var (left, right) = Split(text);
        return SchoolMathText.ToPolynomial(SchoolMathText.Difference(SchoolMathText.Parse(left), SchoolMathText.Parse(right)))
            ?? throw new FormatException("'{0}' is not a polynomial equation; use the Numeric tab.".Tr(text.Trim()));
    }

    private static (string Left, string Right) Split(string text)
    {
        // Text with no relation is read as text = 0.
        if (!SchoolMathText.TrySplit(text, out var left, out var relation, out var right))
            return (text, "0");
        // Any relation other than '=' is rejected.
        if (relation != "=")
            throw new FormatException("An equation needs '=', not '{0}'.".Tr(relation));
        return (left, right);
    }

    private static decimal ReadNumber(string text)
    {
        // Any text that reduces to a constant is accepted, such as "1/2", and is then converted to
        // decimal.
        var p = SchoolMathText.ToPolynomial(SchoolMathText.Parse(text));
        if (p is null || !p.IsConstant)
            throw new FormatException("'{0}' is not a number.".Tr(text));
        return (decimal)p.ConstantTerm;
    }

    private void FillGrid(int unknowns, BigRational[][] rows)
    {
        LinearGrid.Clear();
        // Rows or cells missing from rows are filled with zero.
        LinearUnknowns = unknowns;
        for (var r = 0; r < unknowns; r++)
            for (var c = 0; c <= unknowns; c++)
            {
                // The last column of each row is marked as the augment cell.
                var cell = new LinearCellVm(r, c, string.Empty, c == unknowns);
                cell.Text = SchoolMathText.Format(r < rows.Length && c < rows[r].Length ? rows[r][c] : BigRational.Zero);
                LinearGrid.Add(cell);
            }
    }

    /// <summary>The value of a cell of the current grid, with the right-hand side at column <paramref name="count"/>.</summary>
    private BigRational CellValue(int row, int col, int count)
    {
        // The right-hand side is found by its augment flag, not its column, so it is still found
        // after the size changes.
        var cell = col == count
            ? LinearGrid.FirstOrDefault(c => c.Row == row && c.IsAugment)
            : LinearGrid.FirstOrDefault(c => c.Row == row && c.Col == col && !c.IsAugment);
        if (cell is null)
            return BigRational.Zero;
        // Text that cannot be read counts as zero instead of stopping the resize.
        try
        {
            var p = SchoolMathText.ToPolynomial(SchoolMathText.Parse(cell.Text.Length == 0 ? "0" : cell.Text));
            return p is { IsConstant: true } ? p.ConstantTerm : BigRational.Zero;
        }
        catch (FormatException)
        {
            return BigRational.Zero;
        }
    }

    /// <summary>
    /// Cells are added row by row, matching the width given to EquationMatrixVm.
    /// </summary>
    private static EquationMatrixVm Matrix(BigRational[,] m)
    {
        var cells = new List<MatrixCellVm>();
        for (var r = 0; r < m.GetLength(0); r++)
            for (var c = 0; c < m.GetLength(1); c++)
                cells.Add(new MatrixCellVm(SchoolMathText.Format(m[r, c]), m[r, c].Sign < 0));
        return new EquationMatrixVm(cells, m.GetLength(1));
    }

    /// <summary>
    /// Zero coefficients are skipped and unit coefficients lose their 1. The row [1, −2, 5] with x,
    /// y gives "x − 2y = 5", and an all-zero row gives "0 = b".
    /// </summary>
    private static string WriteRow(BigRational[,] m, int r, string[] names)
    {
        var terms = new List<string>();
        for (var c = 0; c < names.Length; c++)
        {
            var k = m[r, c];
            if (k.Sign == 0)
                continue;
            var magnitude = BigRational.Abs(k) == BigRational.One ? "" : SchoolMathText.Format(BigRational.Abs(k));
            terms.Add((terms.Count == 0 ? (k.Sign < 0 ? "−" : "") : k.Sign < 0 ? " − " : " + ") + magnitude + names[c]);
        }
        return (terms.Count == 0 ? "0" : string.Concat(terms)) + " = " + SchoolMathText.Format(m[r, names.Length]);
    }

    /// <summary>
    /// Terms with zero coefficients are omitted. When a formatted coefficient starts with the minus
    /// sign, the "+ −" join becomes "− ", so [2, −1] with 3, 4 reads 2(3) − 1(4).
    /// </summary>
    private static string Substituted(BigRational[,] m, int r, IReadOnlyList<BigRational> values)
    {
        var terms = new List<string>();
        for (var c = 0; c < values.Count; c++)
            if (m[r, c].Sign != 0)
                terms.Add($"{SchoolMathText.Format(m[r, c])}({SchoolMathText.Format(values[c])})");
        return string.Join(" + ", terms).Replace("+ −", "− ");
    }

    /// <summary>√q as (rational root, 1, 1) when q is a square, else (0, m, k) with √q = k·√m and m square-free.</summary>
    private static (BigRational Root, BigInteger Surd, BigRational Coefficient) SquareRoot(BigRational q)
    {
        // √(n/d) equals √(n·d)/d, so square factors are pulled out of n·d and the result is
        // divided by d.
        var product = q.Numerator * q.Denominator;
        BigInteger outside = 1, inside = 1;
        var rest = product;
        // Trial division, for example 36 = 2²·3² gives outside 6 and rest 1, so √(9/4) = 6/4 =
        // 3/2.
        for (BigInteger f = 2; f * f <= rest; f++)
            while (rest % (f * f) == 0) { outside *= f; rest /= f * f; }
        inside = rest;
        var coefficient = new BigRational(outside, q.Denominator);
        // When q is a square, the root and the coefficient are both the rational root. For q = 0
        // the surd is 0, a case the quadratic handles earlier.
        return inside.IsOne ? (coefficient, 1, coefficient) : (BigRational.Zero, inside, coefficient);
    }

    private static string SurdText(BigRational mid, string sign, BigRational k, BigInteger surd)
    {
        // A numerator of 1 is not written. With mid 3/2, "+", k = 1/2 and surd 5 this gives "3/2 +
        // √5/2", and with mid 0 and "−" it gives "−√5/2".
        var numerator = k.Numerator.IsOne ? "" : k.Numerator.ToString();
        var term = $"{numerator}√{surd}" + (k.Denominator.IsOne ? "" : $"/{k.Denominator}");
        return mid.Sign == 0 ? (sign == "−" ? "−" : "") + term : $"{Fmt(mid)} {sign} {term}";
    }

    private static string Fmt(BigRational v) => SchoolMathText.Format(v);

    private static string Paren(BigRational v) => v.Sign < 0 ? $"({Fmt(v)})" : Fmt(v);

    /// <summary>
    /// Each decimal digit maps to its subscript, so 12 gives "₁₂".
    /// </summary>
    private static string Subscript(int i) => string.Concat(i.ToString(CultureInfo.InvariantCulture).Select(d => "₀₁₂₃₄₅₆₇₈₉"[d - '0']));
}
