/*
 * Turns typed notebook text into CAS answers. Text first passes through Linear, then the Church
 * parser, CasBridge and Simplify. Evaluate then dispatches on the operation, checks the cell's
 * parameters, and hands the result to two parallel recursive renderers, one for textbook nodes and
 * one for LaTeX, which share their sign, coefficient and bracketing rules. Every failure,
 * including any exception other than OutOfMemoryException, comes back as a CasCellResult failure
 * rather than being thrown. The parser is the only state, and every call reuses it.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using Meldero.Desktop.Input;
using Meldero.Desktop.ViewModels.Engineer;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Cas;
using Meldero.Engine.Leibniz.Cas.Bridge;
using Meldero.Engine.Leibniz.Cas.Ir;
using Meldero.Engine.Leibniz.Cas.Operations;
using Meldero.Engine.Tape.Session;

namespace Meldero.Desktop.Notebook;

/// <summary>
/// The notebook's text → CAS service: a cell's input is read by Church, carried into the CAS by
/// <see cref="CasBridge"/>, run through <see cref="CasOperations"/> with the cell's parameters,
/// and answered with its textbook nodes and LaTeX. A parameter that does not read is named in
/// <see cref="CasCellResult.InvalidParameter"/>.
/// </summary>
public sealed class CasNotebookEvaluator
{
    /// <summary>
    /// The single parser instance used by FreeVariables, InputNodes and every TryParse call.
    /// </summary>
    private readonly ChurchTapeInputParser _parser = new();

    /// <summary>The input's free names, in order of appearance; "x" when it has none.</summary>
    public IReadOnlyList<string> FreeVariables(string input)
    {
        var names = new List<string>();
        // When the input does not read, the list stays empty; otherwise names come in the
        // traversal order of the simplified expression, not in typed order.
        if (TryParse(input, out var expr, out _))
            Collect(expr, names);
        return names;
    }

    /// <summary>The input as textbook nodes: its CAS reading where it reads, else the text as typed.</summary>
    public IReadOnlyList<SchoolEchoNode> InputNodes(string input)
    {
        // Unlike TryParse, nothing is simplified here, so the echo shows the bridged reading
        // rather than its simplified form.
        var parsed = _parser.Parse(Linear(input));
        if (parsed.Success)
        {
            try
            {
                // If bridging throws, the catch below drops through to the plain-text echo.
                return Nodes(CasBridge.ToCas(parsed.Expression));
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
            }
        }
        // The whole input becomes one Number run, with no syntax colouring.
        return [new SchoolEchoNode.Run(input, EchoTokenKind.Number)];
    }

    public CasCellResult Evaluate(CasOperation operation, string input, CasCellParameters p, string variable)
    {
        // The parser's or bridge's own message is passed on unchanged.
        if (!TryParse(input, out var expr, out var error))
            return CasCellResult.Failure(error);
        try
        {
            switch (operation)
            {
                case CasOperation.Expand:
                    return Done(CasOperations.Expand(expr));
                case CasOperation.Factor:
                    return Done(CasOperations.Factor(expr));
                case CasOperation.Simplify:
                    return Done(CasOperations.Simplify(expr));
                case CasOperation.Differentiate:
                    // The second Failure argument names the parameter that did not read, so the
                    // cell can point at that field.
                    if (p.DerivativeOrder < 1)
                        return CasCellResult.Failure("The order must be 1 or more.", "order");
                    return Done(CasOperations.Differentiate(expr, variable, p.DerivativeOrder));
                case CasOperation.Integrate:
                    // Both bounds blank means an indefinite integral. If only one is blank,
                    // TryParse rejects the empty text, so the "bounds" failure below follows.
                    if (string.IsNullOrWhiteSpace(p.LowerBound) && string.IsNullOrWhiteSpace(p.UpperBound))
                        return Done(CasOperations.Integrate(expr, variable));
                    // A null bound is read as empty, which fails TryParse instead of throwing.
                    if (!TryParse(p.LowerBound ?? string.Empty, out var lower, out _) || !TryParse(p.UpperBound ?? string.Empty, out var upper, out _))
                        return CasCellResult.Failure("Both bounds must be expressions.", "bounds");
                    return Done(CasOperations.IntegrateDefinite(expr, variable, lower, upper));
                case CasOperation.Limit:
                    CasLimit.Target target;
                    // Trimmed, so " oo " counts as +∞. Both a hyphen and a true minus sign are
                    // accepted for −∞. Any other text is read as a finite point, e.g. "2" gives
                    // Finite(2), and blank text falls to the "target" failure.
                    var text = (p.LimitTarget ?? string.Empty).Trim();
                    if (text is "∞" or "oo" or "inf" or "+∞")
                        target = new CasLimit.Target.PositiveInfinity();
                    else if (text is "-∞" or "−∞" or "-oo" or "-inf")
                        target = new CasLimit.Target.NegativeInfinity();
                    else if (TryParse(text, out var point, out _))
                        target = new CasLimit.Target.Finite(point);
                    else
                        return CasCellResult.Failure("The limit point must be a number, an expression or ∞.", "target");
                    return Done(CasOperations.Limit(expr, variable, target, p.LimitDirection));
                case CasOperation.Series:
                    // Order 0 is allowed here, unlike differentiation, which needs at least 1.
                    if (p.SeriesOrder < 0)
                        return CasCellResult.Failure("The order must be 0 or more.", "order");
                    // A blank or null centre fails TryParse with "Type an expression.", which is
                    // reported as the "centre" failure.
                    if (!TryParse(p.SeriesCentre, out var centre, out _))
                        return CasCellResult.Failure("The centre must be an expression.", "centre");
                    return Done(CasOperations.Series(expr, variable, centre, p.SeriesOrder));
                case CasOperation.Solve:
                    if (!TryParse(p.SolveAgainst, out var against, out _))
                        return CasCellResult.Failure("The right side must be an expression.", "against");
                    // The equation input = against is moved to one side as input − against and
                    // simplified, then solved for zero; e.g. x^2 against 4 is solved as x^2 − 4 =
                    // 0.
                    var roots = CasOperations.Solve(CasOperations.Simplify(CasBuilder.Sum(expr, CasBuilder.Negate(against))), variable);
                    return Roots(variable, roots);
                default:
                    // Any operation not listed above is reported as not available rather than
                    // thrown.
                    return CasCellResult.Failure(StringTranslateNotYet(operation));
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // An EngineException reports its error code; any other exception reports its message.
            return CasCellResult.Failure(e is EngineException ee ? ee.Error.Code : e.Message);
        }
    }

    private static string StringTranslateNotYet(CasOperation operation) => $"{operation} is not in the CAS yet.";

    /// <summary>
    /// A single result carries no root list; only Roots fills the last argument.
    /// </summary>
    private static CasCellResult Done(CasExpression result) =>
        CasCellResult.Ok(result, Nodes(result), Latex(result), null);

    private static CasCellResult Roots(string variable, IReadOnlyList<CasExpression> roots)
    {
        // An empty root list is a failure, not an empty success.
        if (roots.Count == 0)
            return CasCellResult.Failure("No solution.");
        var nodes = new List<SchoolEchoNode>();
        var latex = new StringBuilder();
        // For variable x and rational roots 2 and −2, the nodes read "x = 2,  x = −2" with a true
        // minus sign, and the LaTeX is "x = 2,\; x = -2".
        for (var i = 0; i < roots.Count; i++)
        {
            if (i > 0)
            {
                nodes.Add(new SchoolEchoNode.Run(",  ", EchoTokenKind.Operator));
                latex.Append(",\\; ");
            }
            nodes.Add(new SchoolEchoNode.Run(variable + " = ", EchoTokenKind.Function));
            nodes.AddRange(Nodes(roots[i]));
            latex.Append(variable).Append(" = ").Append(Latex(roots[i]));
        }
        // The first root stands as the cell's main result; the full list is kept alongside it.
        return CasCellResult.Ok(roots[0], nodes, latex.ToString(), roots);
    }

    /// <summary>
    /// Every parameter expression and the cell input read through here. On failure, expr is left as
    /// zero and error holds the reason.
    /// </summary>
    private bool TryParse(string text, out CasExpression expr, out string error)
    {
        expr = CasRational.Zero;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            error = "Type an expression.";
            return false;
        }
        var parsed = _parser.Parse(Linear(text));
        if (!parsed.Success)
        {
            error = parsed.ErrorMessage;
            return false;
        }
        try
        {
            // Simplify is applied at read time, so every operation and FreeVariables work on the
            // simplified form.
            expr = CasOperations.Simplify(CasBridge.ToCas(parsed.Expression));
            return true;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            error = e.Message;
            return false;
        }
    }

    /// <summary>Textbook spellings in linear syntax: true minus and dot, superscripts, 2x → 2*x, eˣ → e^x.</summary>
    public static string Linear(string text)
    {
        // Example: "2x²" becomes "2x^2" after the superscript step below, then "2*x^2" after the
        // coefficient step.
        var s = text.Replace('−', '-').Replace('·', '*').Replace('×', '*').Replace("eˣ", "e^x").Replace('²', '\u00B2');
        // Each run of superscript digits maps digit by digit to one caret power, so "x¹²" becomes
        // "x^12".
        s = System.Text.RegularExpressions.Regex.Replace(s, "[⁰¹²³⁴⁵⁶⁷⁸⁹]+",
            m => "^" + string.Concat(m.Value.Select(c => (char)('0' + "⁰¹²³⁴⁵⁶⁷⁸⁹".IndexOf(c)))));
        // A number gets a "*" when a letter or "(" follows, so "3(" becomes "3*(". The lookbehind
        // leaves digits inside names like "x2y" alone, and the exponent lookahead leaves "1e5"
        // alone. Because this step runs first, "sin 2x" becomes "sin 2*x", and the last step then
        // wraps only the "2", giving "sin(2)*x".
        s = System.Text.RegularExpressions.Regex.Replace(s, @"(?<![A-Za-z_\d.])(\d+(\.\d+)?)(?![eE][+\-]?\d)(?=[A-Za-z(])", "$1*");
        // x·sin x: a name, a space, then a function name and a bare argument.
        return System.Text.RegularExpressions.Regex.Replace(s, @"\b(sin|cos|tan|ln|log|exp|sqrt)\s+([A-Za-z]\w*|\d+)", "$1($2)");
    }

    /// <summary>
    /// Skips pi, e and i. It walks sum terms (not their coefficients), product factors and their
    /// exponents, power bases and exponents, and function arguments. Rationals, orders and other
    /// node kinds add no names. Each name is added once.
    /// </summary>
    private static void Collect(CasExpression expr, List<string> names)
    {
        switch (expr)
        {
            case CasSymbol s when s.Name is not ("pi" or "e" or "i"):
                if (!names.Contains(s.Name)) names.Add(s.Name);
                break;
            case CasSum sum:
                foreach (var (term, _) in sum.OrderedTerms) Collect(term, names);
                break;
            case CasProduct product:
                foreach (var (factor, exponent) in product.OrderedFactors) { Collect(factor, names); Collect(exponent, names); }
                break;
            case CasPower power:
                Collect(power.Base, names);
                Collect(power.Exponent, names);
                break;
            case CasFunction f:
                foreach (var a in f.Args) Collect(a, names);
                break;
        }
    }

    // ---- rendering: textbook nodes and LaTeX ------------------------------------------------

    private static IReadOnlyList<SchoolEchoNode> Nodes(CasExpression e)
    {
        // The top level is never bracketed; brackets only appear when a parent asks for them.
        var nodes = new List<SchoolEchoNode>();
        AddNodes(e, nodes, false);
        return nodes;
    }

    private static void Run(List<SchoolEchoNode> nodes, string text, EchoTokenKind kind = EchoTokenKind.Number) =>
        nodes.Add(new SchoolEchoNode.Run(text, kind));

    /// <summary>
    /// The bracket flag matters only for sums; every other case ignores it.
    /// </summary>
    private static void AddNodes(CasExpression e, List<SchoolEchoNode> nodes, bool bracket)
    {
        switch (e)
        {
            case CasRational r:
                // Integers show as one run with a true minus sign. A fraction such as −3/4 shows
                // as a separate "−" followed by a Fraction node of 3 over 4.
                if (r.Value.Denominator.IsOne)
                    Run(nodes, Number(r.Value.Numerator));
                else
                {
                    if (r.Value.Sign < 0) Run(nodes, "−", EchoTokenKind.Operator);
                    nodes.Add(new SchoolEchoNode.Fraction([new SchoolEchoNode.Run(BigInteger.Abs(r.Value.Numerator).ToString(CultureInfo.InvariantCulture), EchoTokenKind.Number)],
                        [new SchoolEchoNode.Run(r.Value.Denominator.ToString(CultureInfo.InvariantCulture), EchoTokenKind.Number)]));
                }
                break;
            case CasSymbol s:
                // Only pi is respelled; e, i and user names show as they are.
                Run(nodes, s.Name == "pi" ? "π" : s.Name, EchoTokenKind.Function);
                break;
            case CasSum sum:
                // Terms come first and the constant comes last. The constant shows only when it is
                // non-zero or when there were no terms, so an empty sum shows "0".
                if (bracket) Run(nodes, "(", EchoTokenKind.Paren);
                var first = true;
                foreach (var (term, coefficient) in sum.OrderedTerms)
                {
                    Term(nodes, term, coefficient, first);
                    first = false;
                }
                if (sum.Constant.Sign != 0 || first)
                    Term(nodes, null, sum.Constant, first);
                if (bracket) Run(nodes, ")", EchoTokenKind.Paren);
                break;
            case CasProduct p:
                // A product is shown as a leading term whose coefficient is its own.
                Term(nodes, p, p.Coefficient, true);
                break;
            case CasPower pow:
                AddPower(pow.Base, pow.Exponent, nodes);
                break;
            case CasFunction f:
                // Arguments are unbracketed and comma-separated, inside name( and ).
                Run(nodes, f.Name + "(", EchoTokenKind.Function);
                for (var i = 0; i < f.Args.Count; i++)
                {
                    if (i > 0) Run(nodes, ", ", EchoTokenKind.Operator);
                    AddNodes(f.Args[i], nodes, false);
                }
                Run(nodes, ")", EchoTokenKind.Function);
                break;
            case CasOrder o:
                Run(nodes, "O(", EchoTokenKind.Function);
                // The order term shows as O(x^n) at centre zero, otherwise as the power of (x −
                // centre); AddPower brackets that sum base, e.g. centre 1 and order 3 give O((x −
                // 1)^3).
                AddNodes(CasBuilder.Power(o.Center is CasRational { IsZero: true } ? new CasSymbol(o.Variable) : CasBuilder.Sum(new CasSymbol(o.Variable), CasBuilder.Negate(o.Center)), CasBuilder.Integer(o.Order)), nodes, false);
                Run(nodes, ")", EchoTokenKind.Function);
                break;
            default:
                // Any other node kind falls back to its ToString text.
                Run(nodes, e.ToString() ?? string.Empty);
                break;
        }
    }

    /// <summary>One signed term: "−" or "+" between terms, the coefficient unless it is ±1.</summary>
    private static void Term(List<SchoolEchoNode> nodes, CasExpression? body, BigRational coefficient, bool first)
    {
        // Example: coefficient −2 with body x, not first, gives " − ", "2", "x". Coefficient 1
        // with body x, first, gives just "x".
        var negative = coefficient.Sign < 0;
        if (!first) Run(nodes, negative ? " − " : " + ", EchoTokenKind.Operator);
        else if (negative) Run(nodes, "−", EchoTokenKind.Operator);
        var abs = BigRational.Abs(coefficient);
        // The coefficient is shown when it is a bare constant, when it is not ±1, or when a
        // product has no factors, so that the term is never left empty.
        if (body is null || abs != BigRational.One || body is CasProduct { OrderedFactors.Count: 0 })
            AddNodes(new CasRational(abs), nodes, false);
        // The coefficient is already shown above, so only the product's factors follow.
        if (body is CasProduct product)
        {
            // A product's factors side by side, without its coefficient.
            foreach (var (factor, exponent) in product.OrderedFactors)
                AddPower(factor, exponent, nodes);
        }
        else if (body is not null)
        {
            // A sum nested as a term body is bracketed so that its signs stay with it.
            AddNodes(body, nodes, body is CasSum);
        }
    }

    /// <summary>A base with its exponent: bare for 1, under a root for ½, else raised.</summary>
    private static void AddPower(CasExpression b, CasExpression exponent, List<SchoolEchoNode> nodes)
    {
        // A non-rational exponent gives null here, which skips both special cases and takes the
        // raised form.
        var e = exponent is CasRational r ? r.Value : (BigRational?)null;
        if (e == BigRational.One)
        {
            AddNodes(b, nodes, b is CasSum);
            return;
        }
        // Exponent ½ becomes a Root node. Its radicand needs no brackets, because the root
        // encloses it.
        if (e == new BigRational(1, 2))
        {
            var radicand = new List<SchoolEchoNode>();
            AddNodes(b, radicand, false);
            nodes.Add(new SchoolEchoNode.Root(radicand));
            return;
        }
        // The base is bracketed when it is a sum, product, power, negative rational or non-integer
        // rational, e.g. (−2)^x or (1/2)^3.
        AddNodes(b, nodes, b is CasSum or CasProduct or CasPower || b is CasRational { Value.Sign: < 0 } || b is CasRational { Value.Denominator.IsOne: false });
        var raised = new List<SchoolEchoNode>();
        // The exponent is rendered unbracketed into its own raised list.
        AddNodes(exponent, raised, false);
        nodes.Add(new SchoolEchoNode.Power(raised));
    }

    /// <summary>
    /// Same rules as AddPower, except that a positive non-integer rational base is not bracketed,
    /// so 1/2 cubed gives \frac{1}{2}^{3}.
    /// </summary>
    private static string LatexPower(CasExpression b, CasExpression exponent)
    {
        var e = exponent is CasRational r ? r.Value : (BigRational?)null;
        if (e == BigRational.One)
            return b is CasSum ? $"\\left({Latex(b)}\\right)" : Latex(b);
        if (e == new BigRational(1, 2))
            return $"\\sqrt{{{Latex(b)}}}";
        var head = b is CasSum or CasProduct or CasPower || b is CasRational { Value.Sign: < 0 } ? $"\\left({Latex(b)}\\right)" : Latex(b);
        return head + $"^{{{Latex(exponent)}}}";
    }

    /// <summary>
    /// A true minus sign for display; the LaTeX path keeps the ASCII hyphen.
    /// </summary>
    private static string Number(BigInteger n) => n.ToString(CultureInfo.InvariantCulture).Replace('-', '−');

    /// <summary>
    /// LaTeX form using plain "-" signs. Fractions put the sign before \frac. sin, cos, tan, ln,
    /// log and exp become backslash commands, while any other function name, such as sqrt, stays
    /// plain text.
    /// </summary>
    public static string Latex(CasExpression e) => e switch
    {
        CasRational r => r.Value.Denominator.IsOne
            ? r.Value.Numerator.ToString(CultureInfo.InvariantCulture)
            : (r.Value.Sign < 0 ? "-" : string.Empty) + $"\\frac{{{BigInteger.Abs(r.Value.Numerator)}}}{{{r.Value.Denominator}}}",
        CasSymbol s => s.Name == "pi" ? "\\pi" : s.Name,
        CasSum sum => LatexSum(sum),
        CasProduct p => LatexTerm(p, p.Coefficient, true),
        CasPower pow => LatexPower(pow.Base, pow.Exponent),
        CasFunction f => (f.Name is "sin" or "cos" or "tan" or "ln" or "log" or "exp" ? "\\" + f.Name : f.Name)
            + "\\left(" + string.Join(", ", f.Args.Select(Latex)) + "\\right)",
        CasOrder o => $"O\\left({Latex(o.Center is CasRational { IsZero: true } ? CasBuilder.Power(new CasSymbol(o.Variable), CasBuilder.Integer(o.Order)) : CasBuilder.Power(CasBuilder.Sum(new CasSymbol(o.Variable), CasBuilder.Negate(o.Center)), CasBuilder.Integer(o.Order)))}\\right)",
        _ => e.ToString() ?? string.Empty,
    };

    /// <summary>
    /// Mirrors the sum case in AddNodes: terms first, then the constant when it is non-zero or when
    /// there are no terms.
    /// </summary>
    private static string LatexSum(CasSum sum)
    {
        var b = new StringBuilder();
        var first = true;
        foreach (var (term, coefficient) in sum.OrderedTerms)
        {
            b.Append(LatexTerm(term, coefficient, first));
            first = false;
        }
        if (sum.Constant.Sign != 0 || first)
            b.Append(LatexTerm(null, sum.Constant, first));
        return b.ToString();
    }

    /// <summary>
    /// Same sign and coefficient rules as Term, without the empty-product case. Product factors are
    /// joined by spaces, and a sum body is wrapped in \left( \right).
    /// </summary>
    private static string LatexTerm(CasExpression? body, BigRational coefficient, bool first)
    {
        var negative = coefficient.Sign < 0;
        var sign = first ? (negative ? "-" : string.Empty) : (negative ? " - " : " + ");
        var abs = BigRational.Abs(coefficient);
        var head = body is null || abs != BigRational.One ? Latex(new CasRational(abs)) : string.Empty;
        var tail = body switch
        {
            null => string.Empty,
            CasProduct product => string.Join(" ", product.OrderedFactors.Select(f => LatexPower(f.Key, f.Value))),
            CasSum => $"\\left({Latex(body)}\\right)",
            _ => Latex(body),
        };
        // A space separates coefficient and body only when both are present, e.g. coefficient −3/2
        // with body x, not first, gives " - \frac{3}{2} x".
        return sign + head + (head.Length > 0 && tail.Length > 0 ? " " : string.Empty) + tail;
    }
}
