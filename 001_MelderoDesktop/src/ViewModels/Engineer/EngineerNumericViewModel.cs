/*
 * Solves one equation in a single unknown for a root near x₀. Solve rewrites textbook notation
 * into linear syntax, turns f = g into f − g, parses it, and checks that there is exactly one free
 * variable. It then asks the engine's solve_root for the root shown to the user. Next it runs
 * RootFinding.Newton on the same expression, bound as a double function, to collect the iteration
 * table, the iteration count and the residual. The parser, evaluator, context and solver registry
 * are created once and reused by every solve.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Numeric;
using Meldero.Engine.Leibniz.NumericalMethods;
using Meldero.Engine.Leibniz.Units;
using Meldero.Engine.Tape.Session;

namespace Meldero.Desktop.ViewModels.Engineer;

/// <summary>One Newton iteration: its index, x, f(x) and |f(x)|; the last row of a converged run is marked.</summary>
public sealed record NumericTraceRow(string N, string X, string Fx, string Residual, bool IsConverged);

/// <summary>
/// The Numeric surface: f(x) = g(x) solved for its root from x₀ by the engine's Newton solve
/// (<c>solve_root</c>), with the iterations the engine's traced Newton reports.
/// </summary>
public sealed partial class EngineerNumericViewModel : ObservableObject
{
    private readonly ChurchTapeInputParser _parser = new();
    private readonly ExpressionEvaluator _evaluator = new(new FunctionDispatcher());
    private readonly RunContext _context = new(new NumericFunctionRegistry(), new UnitRegistry());
    private readonly NumericalMethodsFunctionRegistry _solvers = new();

    [ObservableProperty]
    private string _equation = string.Empty;

    [ObservableProperty]
    private string _initialGuess = "1";

    [ObservableProperty]
    private string _rootText = string.Empty;

    [ObservableProperty]
    private string _iterationsText = string.Empty;

    [ObservableProperty]
    private string _residualText = string.Empty;

    [ObservableProperty]
    private string _status = string.Empty;

    [ObservableProperty]
    private bool _hasResult;

    public string Method => "Newton–Raphson";

    public ObservableCollection<NumericTraceRow> Trace { get; } = new();

    /// <summary>
    /// The equation as written in a textbook, in linear syntax: a true minus and dot, powers as
    /// superscripts (x³ → x^3) and a number before a name or bracket multiplying it (2x → 2*x).
    /// </summary>
    private static string Textbook(string equation)
    {
        // "2x³ − 4 = 0" becomes "2x³ - 4 = 0" here, "2x^3 - 4 = 0" after the superscript step and
        // "2*x^3 - 4 = 0" after the last one.
        var text = equation.Replace('−', '-').Replace('·', '*').Replace('×', '*');
        text = System.Text.RegularExpressions.Regex.Replace(text, "[⁰¹²³⁴⁵⁶⁷⁸⁹]+",
            m => "^" + string.Concat(m.Value.Select(c => (char)('0' + "⁰¹²³⁴⁵⁶⁷⁸⁹".IndexOf(c)))));
        // The lookbehind keeps a digit inside a name or number (x2, 1.5) from being split, and the
        // lookahead skips exponent forms such as 2e5. Only a standalone number directly before a
        // letter or "(" gains "*", as in 3(x+1) → 3*(x+1).
        return System.Text.RegularExpressions.Regex.Replace(text, @"(?<![A-Za-z_\d.])(\d+(\.\d+)?)(?![eE][+\-]?\d)(?=[A-Za-z(])", "$1*");
    }

    [RelayCommand]
    private void Solve()
    {
        // Old results are cleared first so a failed solve never leaves the previous root on
        // screen.
        HasResult = false;
        Trace.Clear();
        Status = string.Empty;
        if (!EngineerValues.TryParse(InitialGuess, out var x0))
        {
            Status = "x₀ is not a number.";
            return;
        }
        // f(x) = g(x) is solved as f(x) − (g(x)) = 0.
        var sides = Textbook(Equation).Split('=');
        if (sides.Length > 2 || sides[0].Trim().Length == 0)
        {
            Status = "Type one equation in x, such as x^3 - 2*x - 5 = 0.";
            return;
        }
        // "x^2 = 4" becomes "(x^2 )-( 4)"; with no "=" or an empty right side, the left side alone
        // is solved as equal to zero.
        var function = sides.Length == 2 && sides[1].Trim().Length > 0 ? $"({sides[0]})-({sides[1]})" : sides[0];
        var parsed = _parser.Parse(function);
        if (!parsed.Success)
        {
            Status = parsed.ErrorMessage ?? "The equation does not parse.";
            return;
        }
        var bridge = new CallableBridge(_evaluator, _context);
        var variables = bridge.FreeVariables(parsed.Expression);
        // A constant with no variable, or an expression in both x and y, is rejected here.
        if (variables.Count != 1)
        {
            Status = "The equation needs exactly one unknown.";
            return;
        }

        // If the registry does not take the call, Solve returns with Status still empty. The task
        // is waited on synchronously on the calling thread.
        if (!_solvers.TryInvokeCallable("solve_root", bridge, parsed.Expression, [Value.Decimal(x0)],
                InlineEngineDispatcher.Instance, CancellationToken.None, out var solving))
            return;
        var root = solving.GetAwaiter().GetResult();
        if (!root.IsSuccess)
        {
            Status = EngineerValues.Error(root.Error);
            return;
        }

        var f = bridge.BindScalar(parsed.Expression, variables[0]);
        var rows = new List<(int N, double X, double Fx)>();
        // This second, traced run feeds only the table and counts; each callback adds one row (n,
        // x, f(x)).
        var traced = RootFinding.Newton(f, (double)x0, 1e-9, 1e-12, 1000, (n, x, fx) => rows.Add((n, x, fx)), CancellationToken.None);
        for (var i = 0; i < rows.Count; i++)
        {
            var (n, x, fx) = rows[i];
            // Only the last row of a converged run is marked; |f(x)| uses a short scientific
            // format, e.g. 0.00012 → "1.2E-4".
            Trace.Add(new NumericTraceRow(n.ToString(System.Globalization.CultureInfo.InvariantCulture), EngineerValues.Number(x),
                EngineerValues.Number(fx), Math.Abs(fx).ToString("0.###E+0", System.Globalization.CultureInfo.InvariantCulture),
                traced.Converged && i == rows.Count - 1));
        }
        // The root text comes from the engine's answer, while the iteration count and residual
        // come from the traced run, evaluated at its own root.
        var rootValue = EngineerValues.Text(root.Value);
        RootText = $"{variables[0]} = {rootValue}";
        IterationsText = traced.Iterations.ToString(System.Globalization.CultureInfo.InvariantCulture);
        ResidualText = Math.Abs(f(traced.Root)).ToString("0.###E+0", System.Globalization.CultureInfo.InvariantCulture);
        HasResult = true;
    }
}
