/*
 * Runs semantic checks on a parsed calculation document and returns them with the parser's own
 * diagnostics. Each Validate call builds a fresh ValidatorState, which makes three passes. First
 * it seeds the defined names with the parameters and gathers every checkpoint label and rule name
 * from the whole tree. Next it walks the statements in source order, tracking which names are
 * defined and how deeply loops nest, and checks names against the optional registries in the
 * context. Last it builds a read-dependency graph from unnamed when rules and reports cycles in
 * it. Every finding is appended to one shared diagnostic list, which the result receives.
 */
using Meldero.Engine.Leibniz;
using Meldero.Language.Church.Ast;
using Meldero.Language.Church.Tokenizer;

namespace Meldero.Language.Church.Validator;

/// <summary>
/// Stateless validator; all per-run state lives in the nested ValidatorState, so one instance can
/// serve many documents.
/// </summary>
public sealed class SemanticValidator : IValidator
{
    /// <summary>
    /// Throws ArgumentNullException for a null document or context; otherwise it always returns a
    /// result, even when errors were found.
    /// </summary>
    public ValidationResult Validate(CalcDocument doc, ValidationContext ctx)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(ctx);
        // Copying into a new list leaves doc.ParseDiagnostics untouched and places parse
        // diagnostics ahead of every semantic one.
        List<Diagnostic> diag = new(doc.ParseDiagnostics);
        var state = new ValidatorState(doc, ctx, diag);
        state.Run();
        return new ValidationResult(doc, diag);
    }

    /// <summary>
    /// Holds the mutable sets for a single validation run; it is created, run once and discarded.
    /// </summary>
    private sealed class ValidatorState
    {
        private readonly CalcDocument _doc;
        private readonly ValidationContext _ctx;
        private readonly List<Diagnostic> _diag;
        /// <summary>
        /// Names that count as defined at the current point of the walk. The set only grows as
        /// statements are visited, except for query variables, so a name assigned inside an if
        /// branch stays defined after the if ends.
        /// </summary>
        private readonly HashSet<string> _assigned = new(StringComparer.Ordinal);
        /// <summary>
        /// Filled before the walk, so a jump may target a checkpoint that appears later or in
        /// another nested block.
        /// </summary>
        private readonly HashSet<string> _checkpoints = new(StringComparer.Ordinal);
        /// <summary>
        /// Named when rules, also filled before the walk so a check statement can name a rule
        /// declared further down.
        /// </summary>
        private readonly HashSet<string> _rules = new(StringComparer.Ordinal);

        public ValidatorState(CalcDocument doc, ValidationContext ctx, List<Diagnostic> diag)
        {
            _doc = doc;
            _ctx = ctx;
            _diag = diag;
        }

        /// <summary>
        /// The order matters: the label and rule sets must be complete before ValidateBlock
        /// consults them for jump and check statements, and parameters must be defined before the
        /// body reads them.
        /// </summary>
        public void Run()
        {
            foreach (CalcParameter param in _doc.Parameters)
            {
                _assigned.Add(param.Name);
            }

            CollectLabelsAndRules(_doc.Body);
            ValidateBlock(_doc.Body, loopDepth: 0);
            ValidateReactiveCycles();
        }

        /// <summary>
        /// Recurses into when actions, both if branches, and loop and repeat bodies. Other
        /// statement kinds contribute nothing. A repeated checkpoint label is absorbed by the set
        /// without a diagnostic.
        /// </summary>
        private void CollectLabelsAndRules(IReadOnlyList<CalcStatement> body)
        {
            foreach (CalcStatement stmt in body)
            {
                switch (stmt)
                {
                    case CheckpointStmt checkpoint:
                        _checkpoints.Add(checkpoint.Label);
                        break;
                    case WhenStmt whenRule:
                        // Add returns false for the second and later rule with the same name, so
                        // two rules named r yield one error at the second rule's condition.
                        // Unnamed rules are never counted.
                        if (whenRule.RuleName is not null && !_rules.Add(whenRule.RuleName))
                        {
                            Report(Severity.Error, "E1005-DUPLICATE-RULE", whenRule.Condition.Span, new Dictionary<string, string> { ["name"] = whenRule.RuleName });
                        }

                        CollectLabelsAndRules(whenRule.Action);
                        break;
                    case IfStmt ifStmt:
                        CollectLabelsAndRules(ifStmt.ThenBody);
                        if (ifStmt.OtherwiseBody is not null)
                        {
                            CollectLabelsAndRules(ifStmt.OtherwiseBody);
                        }

                        break;
                    case LoopStmt loop:
                        CollectLabelsAndRules(loop.Body);
                        break;
                    case RepeatStmt repeat:
                        CollectLabelsAndRules(repeat.Body);
                        break;
                }
            }
        }

        /// <summary>
        /// Statements are validated strictly in order, because each one can add names that later
        /// statements rely on.
        /// </summary>
        private void ValidateBlock(IReadOnlyList<CalcStatement> body, int loopDepth)
        {
            foreach (CalcStatement stmt in body)
            {
                ValidateStatement(stmt, loopDepth);
            }
        }

        private void ValidateStatement(CalcStatement s, int loopDepth)
        {
            switch (s)
            {
                // The right-hand side and the index are checked before the target is added, so x =
                // x + 1 with no earlier x reports a use-before-assignment for x.
                case AssignmentStmt a:
                    ValidateExpression(a.Expression);
                    if (a.TargetIndex is not null)
                    {
                        ValidateExpression(a.TargetIndex);
                    }

                    // A reserved-word target is reported, but the name is still added so that
                    // later uses do not produce a second error.
                    CheckReservedTarget(a.Target);
                    _assigned.Add(a.Target.Name);
                    break;
                case ExpressionStmt e:
                    ValidateExpression(e.Expression);
                    break;
                // A prompt defines its target without reading anything.
                case PromptStmt p:
                    CheckReservedTarget(p.Target);
                    _assigned.Add(p.Target.Name);
                    break;
                case OutputStmt o:
                    ValidateExpression(o.Expression);
                    break;
                case StoStmt sto:
                    ValidateExpression(sto.Expression);
                    // The slot name becomes a defined name, so a later identifier spelled the same
                    // way binds without error.
                    _assigned.Add(sto.Slot);
                    break;
                case RclStmt rcl:
                    if (rcl.Target is not null)
                    {
                        _assigned.Add(rcl.Target.Name);
                    }

                    break;
                case CommandStmt cmd:
                    // The command name goes through the same function lookup as a call expression,
                    // and its arguments are checked before the target becomes defined.
                    BindFunction(cmd.Name, cmd.SourceLine, ColumnOf(cmd));
                    foreach (CalcExpression arg in cmd.Args)
                    {
                        ValidateExpression(arg);
                    }

                    if (cmd.Target is not null)
                    {
                        _assigned.Add(cmd.Target.Name);
                    }

                    break;
                case ApiStmt api:
                    // Connector and function names are checked first, then the arguments, then the
                    // target is defined.
                    ValidateApi(api);
                    foreach (CalcExpression arg in api.Args)
                    {
                        ValidateExpression(arg);
                    }

                    if (api.Target is not null)
                    {
                        _assigned.Add(api.Target.Name);
                    }

                    break;
                case CallStmt call:
                    // The sequence name is checked against the context scope before the arguments
                    // are validated.
                    ValidateCall(call);
                    foreach (CalcExpression arg in call.Args)
                    {
                        ValidateExpression(arg);
                    }

                    if (call.Target is not null)
                    {
                        _assigned.Add(call.Target.Name);
                    }

                    break;
                case ReturnStmt ret:
                    if (ret.Expression is not null)
                    {
                        ValidateExpression(ret.Expression);
                    }

                    break;
                case JumpStmt jmp:
                    // The lookup covers all checkpoints in the document, whatever their nesting.
                    // The span starts at the statement column and is as wide as the label.
                    if (!_checkpoints.Contains(jmp.Label))
                    {
                        Report(Severity.Error, "E1003-JUMP-NO-CHECKPOINT", new SourceSpan(jmp.SourceLine, ColumnOf(jmp), jmp.Label.Length), new Dictionary<string, string>
                        {
                            ["sequenceName"] = jmp.Label,
                            ["label"] = jmp.Label
                        });
                    }

                    break;
                case CheckStmt check:
                    // A check without a rule name passes without any lookup.
                    if (check.RuleName is not null && !_rules.Contains(check.RuleName))
                    {
                        Report(Severity.Error, "E6002-RULE-NOT-FOUND", new SourceSpan(check.SourceLine, ColumnOf(check), check.RuleName.Length), new Dictionary<string, string> { ["name"] = check.RuleName });
                    }

                    break;
                // Both branches inherit the current loop depth, so break inside an if inside a
                // loop remains valid.
                case IfStmt ifS:
                    ValidateExpression(ifS.Condition);
                    ValidateBlock(ifS.ThenBody, loopDepth);
                    if (ifS.OtherwiseBody is not null)
                    {
                        ValidateBlock(ifS.OtherwiseBody, loopDepth);
                    }

                    break;
                case LoopStmt loop:
                    // Whichever of From, To and Source are present are validated. Count is read
                    // only for a counted loop that has no index variable.
                    if (loop.From is not null) ValidateExpression(loop.From);
                    if (loop.To is not null) ValidateExpression(loop.To);
                    if (loop.Source is not null) ValidateExpression(loop.Source);
                    if (!loop.IsForEach && loop.IndexVar is null) ValidateExpression(loop.Count);
                    // The index variable is defined before the body so the body can read it, and
                    // it stays defined after the loop.
                    if (loop.IndexVar is not null)
                    {
                        _assigned.Add(loop.IndexVar);
                    }

                    // Raising the depth here is what allows break and continue anywhere in the
                    // body, including nested ifs and when actions.
                    ValidateBlock(loop.Body, loopDepth + 1);
                    break;
                case RepeatStmt repeat:
                    ValidateExpression(repeat.Condition);
                    ValidateBlock(repeat.Body, loopDepth + 1);
                    break;
                case BreakStmt bs:
                    // A depth of zero means no enclosing loop or repeat in the walk.
                    if (loopDepth == 0)
                    {
                        Report(Severity.Error, "E1004-BREAK-OUTSIDE-LOOP", new SourceSpan(bs.SourceLine, ColumnOf(bs), 5));
                    }

                    break;
                case ContinueStmt cs:
                    if (loopDepth == 0)
                    {
                        Report(Severity.Error, "E1004-CONTINUE-OUTSIDE-LOOP", new SourceSpan(cs.SourceLine, ColumnOf(cs), 8));
                    }

                    break;
                // The action keeps the surrounding loop depth, so a when inside a loop may contain
                // break.
                case WhenStmt @when:
                    ValidateExpression(@when.Condition);
                    ValidateBlock(when.Action, loopDepth);
                    break;
                case ESetStmt eset:
                    ValidateESet(eset);
                    break;
            }
        }

        /// <summary>
        /// Expression kinds not listed in the switch pass without any check.
        /// </summary>
        private void ValidateExpression(CalcExpression e)
        {
            switch (e)
            {
                case IdentifierExpr id:
                    BindIdentifier(id);
                    break;
                case CallExpr call:
                    // Call expressions take their location from the expression span, while
                    // statements use SourceLine and SourceColumn.
                    BindFunction(call.Name, call.Span.Line, call.Span.Column);
                    foreach (CalcExpression arg in call.Args)
                    {
                        ValidateExpression(arg);
                    }

                    break;
                case BinaryExpr b:
                    ValidateExpression(b.Left);
                    ValidateExpression(b.Right);
                    break;
                case UnaryExpr u:
                    ValidateExpression(u.Operand);
                    break;
                case AsExpr a:
                    ValidateExpression(a.Operand);
                    break;
                case IndexExpr idx:
                    ValidateExpression(idx.Receiver);
                    ValidateExpression(idx.Index);
                    break;
                case PropertyExpr prop:
                    // The receiver is validated even when property access is disabled, so its own
                    // errors are still reported.
                    ValidateExpression(prop.Receiver);
                    if (!_ctx.Options.AllowBagPropertyAccess)
                    {
                        Report(Severity.Error, "E1004-SYNTAX-ERROR", prop.Span, new Dictionary<string, string>
                        {
                            ["text"] = prop.Property,
                            ["detail"] = "Bag property access requires AllowBagPropertyAccess"
                        });
                    }

                    break;
                case QueryExpr q:
                    ValidateExpression(q.Source);
                    // The query variable is visible only while the predicate is checked. The
                    // source is checked first, so it cannot refer to the variable. Add returns
                    // false when the name was already defined outside the query, and then the name
                    // is kept afterwards; for example, with x assigned earlier, a query over x
                    // leaves x defined.
                    bool wasAssigned = _assigned.Add(q.Variable);
                    ValidateExpression(q.Predicate);
                    if (wasAssigned)
                    {
                        _assigned.Remove(q.Variable);
                    }

                    break;
                case BagExpr b:
                    foreach (CalcExpression elem in b.Elements)
                    {
                        ValidateExpression(elem);
                    }

                    break;
                case QuantityExpr qty:
                    // Only the unit text is checked; quantities have no sub-expressions to walk.
                    BindUnit(qty);
                    break;
            }
        }

        /// <summary>
        /// A name binds if it is already defined, or else if it names a registered function.
        /// Otherwise an error is reported, with the nearest defined name as a suggestion, or an
        /// empty suggestion when none is within two edits.
        /// </summary>
        private void BindIdentifier(IdentifierExpr id)
        {
            if (_assigned.Contains(id.Name))
            {
                return;
            }

            if (_ctx.Functions is not null && _ctx.Functions.TryGet(id.Name, out FunctionDescriptor _))
            {
                return;
            }

            Report(Severity.Error, "E1001-USE-BEFORE-ASSIGNMENT", id.Span, new Dictionary<string, string>
            {
                ["name"] = id.Name,
                ["suggestion"] = Suggest(id.Name, _assigned)
            });
        }

        /// <summary>
        /// With no function registry there is no check at all. An unregistered name passes if it is
        /// a sequence in scope. A registered function that is missing from a non-null ModeFunctions
        /// set gets only a warning. Sequence names return early and never reach the mode check.
        /// </summary>
        private void BindFunction(string name, int line, int col)
        {
            if (_ctx.Functions is null)
            {
                return;
            }

            if (!_ctx.Functions.TryGet(name, out _))
            {
                if (_ctx.SequenceScope is not null && _ctx.SequenceScope.Contains(name))
                {
                    return;
                }

                Report(Severity.Error, "E1002-UNKNOWN-FUNCTION", new SourceSpan(line, col, name.Length), new Dictionary<string, string>
                {
                    ["name"] = name,
                    ["suggestion"] = SuggestFunction(name)
                });
                return;
            }

            if (_ctx.ModeFunctions is not null && !_ctx.ModeFunctions.Contains(name))
            {
                Report(Severity.Warn, "W4002-MODE-RESTRICTED", new SourceSpan(line, col, name.Length), new Dictionary<string, string>
                {
                    ["name"] = name,
                    ["mode"] = _ctx.Mode ?? string.Empty
                });
            }
        }

        /// <summary>
        /// Any exception from Resolve is treated as an unknown unit, and the resolved value is
        /// discarded. Without a unit registry, every unit passes.
        /// </summary>
        private void BindUnit(QuantityExpr qty)
        {
            if (_ctx.Units is null)
            {
                return;
            }

            try
            {
                _ = _ctx.Units.Resolve(qty.UnitExpression);
            }
            catch
            {
                Report(Severity.Error, "E7002-UNIT-UNKNOWN", qty.Span, new Dictionary<string, string> { ["token"] = qty.UnitExpression });
            }
        }

        /// <summary>
        /// With no connector map, api statements are not checked. An unknown connector stops the
        /// check there, so its function is never looked up. Both spans begin at the statement
        /// column and are as wide as the offending name.
        /// </summary>
        private void ValidateApi(ApiStmt api)
        {
            if (_ctx.Connectors is null)
            {
                return;
            }

            if (!_ctx.Connectors.TryGetValue(api.Connector, out IReadOnlyCollection<string>? functions))
            {
                Report(Severity.Error, "E5001-CONNECTOR-NOT-REGISTERED", new SourceSpan(api.SourceLine, ColumnOf(api), api.Connector.Length), new Dictionary<string, string> { ["connector"] = api.Connector });
                return;
            }

            if (!functions.Contains(api.Function))
            {
                Report(Severity.Error, "E5002-CONNECTOR-FUNCTION-UNKNOWN", new SourceSpan(api.SourceLine, ColumnOf(api), api.Function.Length), new Dictionary<string, string>
                {
                    ["connector"] = api.Connector,
                    ["function"] = api.Function
                });
            }
        }

        /// <summary>
        /// Without a sequence scope every call passes. In partial-scope mode a missing sequence is
        /// only a warning; otherwise it is an error with the closest in-scope name as a suggestion.
        /// </summary>
        private void ValidateCall(CallStmt call)
        {
            if (_ctx.SequenceScope is null)
            {
                return;
            }

            if (_ctx.SequenceScope.Contains(call.SequenceName))
            {
                return;
            }

            if (_ctx.PartialScopeMode)
            {
                Report(Severity.Warn, "W4004-UNRESOLVED-SEQUENCE", new SourceSpan(call.SourceLine, ColumnOf(call), call.SequenceName.Length), new Dictionary<string, string> { ["name"] = call.SequenceName });
                return;
            }

            Report(Severity.Error, "E1003-UNKNOWN-SEQUENCE", new SourceSpan(call.SourceLine, ColumnOf(call), call.SequenceName.Length), new Dictionary<string, string>
            {
                ["name"] = call.SequenceName,
                ["suggestion"] = Suggest(call.SequenceName, _ctx.SequenceScope)
            });
        }

        /// <summary>
        /// Uses the static reserved-word catalogs rather than the context. An unknown setting
        /// returns before its value is checked, so each eset yields at most one error.
        /// </summary>
        private void ValidateESet(ESetStmt eset)
        {
            if (!ReservedWords.ESetSettings.Contains(eset.SettingName))
            {
                Report(Severity.Error, "E1005-UNKNOWN-ESET", new SourceSpan(eset.SourceLine, ColumnOf(eset), eset.SettingName.Length), new Dictionary<string, string>
                {
                    ["name"] = eset.SettingName,
                    ["suggestion"] = Suggest(eset.SettingName, ReservedWords.ESetSettings)
                });
                return;
            }

            if (!ESetCatalog.IsValidValue(eset.SettingName, eset.Value))
            {
                Report(Severity.Error, "E1004-ESET-VALUE", new SourceSpan(eset.SourceLine, ColumnOf(eset), eset.Value.Length), new Dictionary<string, string>
                {
                    ["type"] = eset.SettingName,
                    ["text"] = eset.Value
                });
            }
        }

        /// <summary>
        /// Builds a graph in which each edge runs from a variable assigned in an unnamed when rule
        /// to a name that assignment depends on. Those names are the identifiers in the assigned
        /// expression plus those in the rule's condition. Any cycle in this graph is then reported.
        /// </summary>
        private void ValidateReactiveCycles()
        {
            Dictionary<string, HashSet<string>> graph = new(StringComparer.Ordinal);

            void AddEdge(string from, string to)
            {
                if (!graph.TryGetValue(from, out var set))
                {
                    set = new(StringComparer.Ordinal);
                    graph[from] = set;
                }

                set.Add(to);
            }

            // Only assignments placed directly in the action create edges; assignments inside an
            // if or a loop within the action do not. For example, when a > 0 with action b = c
            // adds the edges b to c and b to a.
            void IndexWhen(WhenStmt w)
            {
                // Named rules are left out of the graph entirely.
                if (w.RuleName is not null)
                {
                    return;
                }

                HashSet<string> reads = new(StringComparer.Ordinal);
                CollectReads(w.Condition, reads);
                foreach (CalcStatement stmt in w.Action)
                {
                    if (stmt is AssignmentStmt a)
                    {
                        HashSet<string> writeReads = new(StringComparer.Ordinal);
                        CollectReads(a.Expression, writeReads);
                        foreach (string read in writeReads)
                        {
                            AddEdge(a.Target.Name, read);
                        }

                        foreach (string cond in reads)
                        {
                            AddEdge(a.Target.Name, cond);
                        }
                    }
                }
            }

            // Reaches when statements at any depth under when actions, if branches, loops and
            // repeats, so nested rules are indexed as well.
            void Walk(IReadOnlyList<CalcStatement> body)
            {
                foreach (CalcStatement stmt in body)
                {
                    switch (stmt)
                    {
                        case WhenStmt w:
                            IndexWhen(w);
                            Walk(w.Action);
                            break;
                        case IfStmt ifStmt:
                            Walk(ifStmt.ThenBody);
                            if (ifStmt.OtherwiseBody is not null)
                            {
                                Walk(ifStmt.OtherwiseBody);
                            }

                            break;
                        case LoopStmt loop:
                            Walk(loop.Body);
                            break;
                        case RepeatStmt repeat:
                            Walk(repeat.Body);
                            break;
                    }
                }
            }

            Walk(_doc.Body);

            // Colour 0 means unvisited, 1 means on the current path and 2 means finished. The
            // stack mirrors the current path.
            Dictionary<string, int> colour = new(StringComparer.Ordinal);
            List<string> stack = new();
            HashSet<string> reported = new(StringComparer.Ordinal);

            // Returns true as soon as a cycle is found below this node. Every node on the path is
            // then marked finished and its remaining neighbours are not explored, so each descent
            // reports at most one cycle.
            bool Dfs(string node)
            {
                colour[node] = 1;
                stack.Add(node);
                if (graph.TryGetValue(node, out HashSet<string>? next))
                {
                    foreach (string n in next)
                    {
                        int c = colour.GetValueOrDefault(n, 0);
                        if (c == 1)
                        {
                            // Reaching a node that is still on the path closes a cycle. For a path
                            // a, b, c with an edge c to a, the cycle is a, b, c, a. A self-edge x
                            // to x gives x, x.
                            int idx = stack.IndexOf(n);
                            List<string> cycle = stack.Skip(idx).Append(n).ToList();
                            // The signature sorts the names, so the same loop found from a
                            // different starting node, for example b, c, a, b, maps to the same
                            // key and is reported once.
                            string sig = string.Join(">", cycle.OrderBy(x => x, StringComparer.Ordinal));
                            if (reported.Add(sig))
                            {
                                ReportCycle(cycle);
                            }

                            colour[node] = 2;
                            stack.RemoveAt(stack.Count - 1);
                            return true;
                        }

                        // Neighbours already finished are skipped, because their subgraph has been
                        // fully explored.
                        if (c == 0 && Dfs(n))
                        {
                            colour[node] = 2;
                            stack.RemoveAt(stack.Count - 1);
                            return true;
                        }
                    }
                }

                colour[node] = 2;
                stack.RemoveAt(stack.Count - 1);
                return false;
            }

            // Names that only appear as edge targets have no entry in the graph and are never
            // roots, but Dfs still visits them through edges.
            foreach (string node in graph.Keys.ToList())
            {
                if (colour.GetValueOrDefault(node, 0) == 0)
                {
                    _ = Dfs(node);
                }
            }
        }

        private void ReportCycle(IReadOnlyList<string> cycle)
        {
            Dictionary<string, string> slots = new()
            {
                ["first"] = cycle.Count > 0 ? cycle[0] : string.Empty,
                ["second"] = cycle.Count > 1 ? cycle[1] : string.Empty,
                ["cycle"] = string.Join(" -> ", cycle)
            };
            Report(Severity.Error, "E6001-CIRCULAR-REFERENCE", new SourceSpan(1, 1, 0), slots);
        }

        /// <summary>
        /// Collects identifier names only. Function names in calls are not collected, just their
        /// arguments, and expression kinds outside the switch contribute nothing.
        /// </summary>
        private static void CollectReads(CalcExpression e, HashSet<string> reads)
        {
            switch (e)
            {
                case IdentifierExpr id:
                    reads.Add(id.Name);
                    break;
                case BinaryExpr b:
                    CollectReads(b.Left, reads);
                    CollectReads(b.Right, reads);
                    break;
                case UnaryExpr u:
                    CollectReads(u.Operand, reads);
                    break;
                case AsExpr a:
                    CollectReads(a.Operand, reads);
                    break;
                case CallExpr call:
                    foreach (CalcExpression arg in call.Args)
                    {
                        CollectReads(arg, reads);
                    }

                    break;
                case IndexExpr idx:
                    CollectReads(idx.Receiver, reads);
                    CollectReads(idx.Index, reads);
                    break;
                case PropertyExpr p:
                    CollectReads(p.Receiver, reads);
                    break;
                case BagExpr b:
                    foreach (CalcExpression elem in b.Elements)
                    {
                        CollectReads(elem, reads);
                    }

                    break;
            }
        }

        /// <summary>
        /// The diagnostic points at the target identifier's own span.
        /// </summary>
        private void CheckReservedTarget(IdentifierExpr target)
        {
            if (ReservedWords.IsKeyword(target.Name))
            {
                Report(Severity.Error, "E1005-RESERVED-KEYWORD", target.Span, new Dictionary<string, string> { ["name"] = target.Name });
            }
        }

        /// <summary>
        /// Returns an empty suggestion when there is no registry, and otherwise ranks every
        /// registered function name.
        /// </summary>
        private string SuggestFunction(string name)
        {
            if (_ctx.Functions is null)
            {
                return string.Empty;
            }

            IEnumerable<string> candidates = _ctx.Functions.Enumerate().Select(d => d.Name);
            return Suggest(name, candidates);
        }

        /// <summary>
        /// Starting bestDist at 3 limits suggestions to two edits or fewer. The strict comparison
        /// keeps the first candidate on a tie, and an empty string means no match. For example, sqr
        /// against sqrt has distance 1 and would be suggested.
        /// </summary>
        private static string Suggest(string typo, IEnumerable<string> candidates)
        {
            string best = string.Empty;
            int bestDist = 3;
            foreach (string c in candidates)
            {
                int d = Levenshtein(typo, c);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = c;
                }
            }

            return best;
        }

        /// <summary>
        /// Edit distance with case-insensitive character comparison, kept in two rolling rows. For
        /// example, abc against ABD costs 1, since only c and D differ. An empty string returns the
        /// other string's length.
        /// </summary>
        private static int Levenshtein(string a, string b)
        {
            int n = a.Length;
            int m = b.Length;
            if (n == 0)
            {
                return m;
            }

            if (m == 0)
            {
                return n;
            }

            int[] prev = new int[m + 1];
            int[] curr = new int[m + 1];
            for (int j = 0; j <= m; j++)
            {
                prev[j] = j;
            }

            for (int i = 1; i <= n; i++)
            {
                curr[0] = i;
                for (int j = 1; j <= m; j++)
                {
                    int cost = char.ToUpperInvariant(a[i - 1]) == char.ToUpperInvariant(b[j - 1]) ? 0 : 1;
                    // Takes the cheapest of deletion, insertion and substitution, where a
                    // substitution of equal characters costs nothing.
                    curr[j] = Math.Min(Math.Min(prev[j] + 1, curr[j - 1] + 1), prev[j - 1] + cost);
                }

                (prev, curr) = (curr, prev);
            }

            // After the final swap, prev holds the last computed row, so its last cell is the
            // distance.
            return prev[m];
        }

        /// <summary>
        /// Statements carry their own source column, which locates their diagnostics.
        /// </summary>
        private static int ColumnOf(CalcStatement s) => s.SourceColumn;

        /// <summary>
        /// A missing slot dictionary is replaced by an empty one, so no diagnostic carries null
        /// slots.
        /// </summary>
        private void Report(Severity severity, string code, SourceSpan span, Dictionary<string, string>? slots = null)
        {
            _diag.Add(new Diagnostic(severity, code, span, slots ?? new Dictionary<string, string>(0)));
        }
    }
}
