/*
 * Turns Church source text into an AST, checks it, lowers it to IR, and renders IR back to source
 * by handing each step to one of the component instances held in fields. `Parse` normalizes the
 * text with the caller's aliases, lexes it and parses it. When the options carry a phrase-bindings
 * table, `Parse` then walks the whole AST and adds W4001 warnings for identifiers bound to
 * ambiguous phrases. `ParseAndEmit` chains `Parse`, `Validate` and `EmitToObject`, and stops
 * before emission when validation reports errors. The optional function registry is used only by
 * the lookup methods.
 */
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Language.Church.Ast;
using Meldero.Language.Church.Emitter;
using Meldero.Language.Church.Normalizer;
using Meldero.Language.Church.Parser;
using Meldero.Language.Church.Tokenizer;
using Meldero.Language.Church.Validator;

namespace Meldero.Language.Church;

/// <summary>
/// Coordinator for the Church language. Wires the full Meldero.Language.Church surface
/// (lexer → parser → AST → IR-* emitter) into a single coordinator instance.
///
/// <para>Construct with an engine function registry when available, so function lookups
/// resolve against it.</para>
/// </summary>
public sealed class Church : IParser, IValidator, IEmitter, IRoundTripper, ILookup
{
    /// <summary>
    /// May be null; `FindFunction` then returns null for every name instead of failing.
    /// </summary>
    private readonly IFunctionRegistry? _functions;
    private readonly SemanticValidator _validator = new();
    private readonly IrEmitter _emitter = new();
    /// <summary>
    /// Shared by `RoundTrip` and `RenderCatena`, so both produce source text the same way.
    /// </summary>
    private readonly CatenaRoundTripper _roundTripper = new();
    private readonly IrRaiser _raiser = new();

    public Church(IFunctionRegistry? functions = null)
    {
        _functions = functions;
    }

    // -- IParser ----------------------------------------------------------

    public CalcDocument Parse(string source, ParseOptions options)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(options);

        // Aliases are applied to the raw text before lexing, so the lexer and parser only ever see
        // the normalized form.
        string normalized = SourceNormalizer.Normalize(source, options.UserAliases);
        var lexer = new Lexer(normalized);
        var tokens = lexer.Tokenize();
        // The lexer's diagnostics list is passed to the parser along with the tokens.
        var parser = new CatenaParser(tokens, lexer.Diagnostics);
        var doc = parser.ParseDocument();

        // Optional check: identifiers bound to an ambiguous phrase in the bindings table
        // emit W4001 as a soft warning. Skipped when the caller didn't supply a table.
        var table = options.PhraseBindings;
        if (table is not null)
        {
            EmitPhraseAmbiguityDiagnostics(doc, table);
        }
        return doc;
    }

    /// <summary>
    /// Walk every statement and expression in the document; for each referenced identifier
    /// that has an ambiguous binding, emit a W4001 diagnostic at every reference site.
    /// </summary>
    private static void EmitPhraseAmbiguityDiagnostics(CalcDocument doc, IPhraseBindings table)
    {
        // Uses ordinal comparison, so identifier matching is case-sensitive: "Tax" and "tax" are
        // different names here.
        var ambiguousNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var b in table.Enumerate())
        {
            if (table.IsAmbiguous(b.Phrase))
            {
                ambiguousNames.Add(b.BoundIdentifier);
            }
        }
        // No ambiguous bindings means no warnings can result, so the AST walk is skipped entirely.
        if (ambiguousNames.Count == 0)
        {
            return;
        }

        // A second pass over the bindings records a phrase to report for each ambiguous
        // identifier. If one identifier is bound by two ambiguous phrases, the later one in
        // enumeration order overwrites the earlier and is the only one reported.
        var phraseByIdentifier = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var b in table.Enumerate())
        {
            if (ambiguousNames.Contains(b.BoundIdentifier))
            {
                phraseByIdentifier[b.BoundIdentifier] = b.Phrase;
            }
        }

        WalkDocument(doc, id =>
        {
            if (phraseByIdentifier.TryGetValue(id.Name, out var phrase))
            {
                // One warning is added per reference site, not per identifier. For example, an
                // identifier used three times yields three W4001 entries, each carrying its own
                // span and the same phrase slot.
                doc.ParseDiagnostics.Add(new Diagnostic(
                    Severity.Warn,
                    "W4001-PHRASE-AMBIGUOUS",
                    id.Span,
                    new Dictionary<string, string> { ["phrase"] = phrase }));
            }
        });
    }

    /// <summary>
    /// Visits identifiers in statement order; only statement and expression kinds matched by the
    /// two switches below are inspected.
    /// </summary>
    private static void WalkDocument(CalcDocument doc, Action<IdentifierExpr> onIdentifier)
    {
        foreach (var stmt in doc.Body)
        {
            WalkStatement(stmt, onIdentifier);
        }
    }

    private static void WalkStatement(CalcStatement stmt, Action<IdentifierExpr> onIdentifier)
    {
        switch (stmt)
        {
            case AssignmentStmt a:
                // Identifiers on the right-hand side are reported before the assignment target,
                // and the target index comes last. Warnings therefore follow this order too.
                WalkExpression(a.Expression, onIdentifier);
                onIdentifier(a.Target);
                if (a.TargetIndex is not null)
                {
                    WalkExpression(a.TargetIndex, onIdentifier);
                }
                break;
            case ExpressionStmt e:
                WalkExpression(e.Expression, onIdentifier);
                break;
            case PromptStmt p:
                onIdentifier(p.Target);
                break;
            case OutputStmt o:
                WalkExpression(o.Expression, onIdentifier);
                break;
            case StoStmt s:
                WalkExpression(s.Expression, onIdentifier);
                break;
            // An `RclStmt` without a target, like a `ReturnStmt` without an expression, matches no
            // case and contributes nothing.
            case RclStmt r when r.Target is not null:
                onIdentifier(r.Target);
                break;
            case CommandStmt c:
                foreach (var arg in c.Args)
                {
                    WalkExpression(arg, onIdentifier);
                }
                if (c.Target is not null)
                {
                    onIdentifier(c.Target);
                }
                break;
            case ApiStmt api:
                foreach (var arg in api.Args)
                {
                    WalkExpression(arg, onIdentifier);
                }
                if (api.Target is not null)
                {
                    onIdentifier(api.Target);
                }
                break;
            case CallStmt cs:
                foreach (var arg in cs.Args)
                {
                    WalkExpression(arg, onIdentifier);
                }
                if (cs.Target is not null)
                {
                    onIdentifier(cs.Target);
                }
                break;
            case ReturnStmt rs when rs.Expression is not null:
                WalkExpression(rs.Expression, onIdentifier);
                break;
            // Both branches are walked, and the otherwise branch only when it exists, so
            // identifiers in code that may never run still get warnings.
            case IfStmt ifs:
                WalkExpression(ifs.Condition, onIdentifier);
                foreach (var s in ifs.ThenBody)
                {
                    WalkStatement(s, onIdentifier);
                }
                if (ifs.OtherwiseBody is not null)
                {
                    foreach (var s in ifs.OtherwiseBody)
                    {
                        WalkStatement(s, onIdentifier);
                    }
                }
                break;
            case LoopStmt loop:
                if (loop.From is not null)
                {
                    WalkExpression(loop.From, onIdentifier);
                }
                if (loop.To is not null)
                {
                    WalkExpression(loop.To, onIdentifier);
                }
                if (loop.Source is not null)
                {
                    WalkExpression(loop.Source, onIdentifier);
                }
                // `Count` is visited only for a counted loop, meaning not a for-each and with no
                // index variable. If `Count` were null anyway, the switch in `WalkExpression`
                // matches no case and nothing happens.
                if (!loop.IsForEach && loop.IndexVar is null)
                {
                    WalkExpression(loop.Count!, onIdentifier);
                }
                // Loop header expressions are walked before the body, matching the order for `if`
                // and `repeat`.
                foreach (var s in loop.Body)
                {
                    WalkStatement(s, onIdentifier);
                }
                break;
            case RepeatStmt rp:
                WalkExpression(rp.Condition, onIdentifier);
                foreach (var s in rp.Body)
                {
                    WalkStatement(s, onIdentifier);
                }
                break;
            case WhenStmt w:
                WalkExpression(w.Condition, onIdentifier);
                foreach (var s in w.Action)
                {
                    WalkStatement(s, onIdentifier);
                }
                break;
        }
    }

    /// <summary>
    /// Expression kinds not listed here, such as literals, are leaf nodes with no identifiers to
    /// report. For `CallExpr` only the arguments are walked, and for `PropertyExpr` only the
    /// receiver, so callee and property names never trigger a warning.
    /// </summary>
    private static void WalkExpression(CalcExpression expr, Action<IdentifierExpr> onIdentifier)
    {
        switch (expr)
        {
            case IdentifierExpr id:
                onIdentifier(id);
                break;
            case BinaryExpr b:
                WalkExpression(b.Left, onIdentifier);
                WalkExpression(b.Right, onIdentifier);
                break;
            case UnaryExpr u:
                WalkExpression(u.Operand, onIdentifier);
                break;
            case AsExpr a:
                WalkExpression(a.Operand, onIdentifier);
                break;
            case CallExpr c:
                foreach (var arg in c.Args)
                {
                    WalkExpression(arg, onIdentifier);
                }
                break;
            case IndexExpr i:
                WalkExpression(i.Receiver, onIdentifier);
                WalkExpression(i.Index, onIdentifier);
                break;
            case PropertyExpr p:
                WalkExpression(p.Receiver, onIdentifier);
                break;
            case QueryExpr q:
                // Both the queried source and its predicate are walked, so identifiers used inside
                // a filter condition are reported too.
                WalkExpression(q.Source, onIdentifier);
                WalkExpression(q.Predicate, onIdentifier);
                break;
            case BagExpr b:
                foreach (var el in b.Elements)
                {
                    WalkExpression(el, onIdentifier);
                }
                break;
        }
    }

    // -- IValidator -------------------------------------------------------

    public ValidationResult Validate(CalcDocument doc, ValidationContext ctx)
        => _validator.Validate(doc, ctx);

    // -- IEmitter ---------------------------------------------------------

    public void Emit(CalcDocument doc, TextWriter dest, EmitOptions options)
        => _emitter.Emit(doc, dest, options);

    /// <summary>Alias for CatenaRoundTripper.RoundTrip.</summary>
    public string RoundTrip(CalcDocument doc, RoundTripOptions options)
        => _roundTripper.RoundTrip(doc, options);

    /// <summary>
    /// Render a CatenaSequenceFile (IR) into Church source via the IR-to-AST raiser.
    /// </summary>
    public string RenderCatena(CatenaSequenceFile file)
    {
        // IR is first raised to an AST, then printed through the same round tripper with default
        // options. The output therefore has the same formatting as `RoundTrip` with
        // `RoundTripOptions.Default`.
        ArgumentNullException.ThrowIfNull(file);
        var raised = _raiser.Raise(file);
        return _roundTripper.RoundTrip(raised, RoundTripOptions.Default);
    }

    public IrDocument EmitToObject(CalcDocument doc, EmitOptions options)
        => _emitter.EmitToObject(doc, options);

    // -- ILookup ---------------------------------------------------------

    /// <summary>
    /// Resolve a Catena identifier (or any function name) against the engine's registry.
    /// Returns null when no registry was wired or the name is unknown.
    /// </summary>
    public FunctionDescriptor? FindFunction(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // A null name throws before the registry is consulted. A name the registry lacks, or a
        // missing registry, both yield null.
        if (_functions is not null && _functions.TryGet(name, out var d))
        {
            return d;
        }
        return null;
    }

    /// <summary>
    /// Report the engine category of a resolved identifier, or null if unknown.
    /// Uses <see cref="FunctionDescriptor.Category"/> as the coarse category tag.
    /// </summary>
    public string? LookupFunctionCategory(string name)
        => FindFunction(name)?.Category;

    // -- Convenience: end-to-end parse + emit ----------------------------

    public (IrDocument? Document, IReadOnlyList<Diagnostic> Diagnostics) ParseAndEmit(
        string source,
        ParseOptions parseOptions,
        ValidationContext context,
        EmitOptions emitOptions)
    {
        // `Parse` never fails on bad source text; problems end up as diagnostics on the document,
        // which the validator then judges.
        var doc = Parse(source, parseOptions);
        var validation = Validate(doc, context);
        // Only `HasErrors` blocks emission. A result carrying just warnings still produces IR, and
        // the same diagnostics list is returned in both cases.
        if (validation.HasErrors)
        {
            return (null, validation.Diagnostics);
        }
        var ir = EmitToObject(doc, emitOptions);
        return (ir, validation.Diagnostics);
    }
}
