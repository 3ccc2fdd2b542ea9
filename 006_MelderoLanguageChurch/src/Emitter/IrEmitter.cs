/*
 * Lowers a parsed calculation document into an IR object tree and can also write that tree out as
 * JSON. EmitToObject builds one sequence definition from the document's name, parameters and
 * top-level statements, and wraps it in a file header. Each statement goes through EmitStatement,
 * which calls LowerStatement for the shape-specific mapping and then copies source position, line
 * comment and tape annotation onto the result. Expressions are lowered recursively by EmitExpr. An
 * optional phrase binding table, taken from the options, is passed down every call so that
 * identifiers can become phrase bindings instead of plain variable references.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Language.Church.Ast;
using Newtonsoft.Json;

namespace Meldero.Language.Church.Emitter
{
    /// <summary>
    /// Translates an AST into an
    /// <see cref="IrDocument"/> using the layered class hierarchy in
    /// <see cref="Meldero.Engine.Leibniz.Ir"/>.
    /// </summary>
    public sealed class IrEmitter : IEmitter
    {
        /// <summary>
        /// Produces the in-memory IR without serializing it; Emit builds on this method. A null
        /// sequence name becomes an empty string, and a parameter list with no entries is emitted
        /// as null rather than as an empty list.
        /// </summary>
        public IrDocument EmitToObject(CalcDocument doc, EmitOptions options)
        {
            // Both checks run before any field is read; Emit relies on the options check here
            // before it reads PrettyPrint itself.
            ArgumentNullException.ThrowIfNull(doc);
            ArgumentNullException.ThrowIfNull(options);

            // The `as` cast yields null when no bindings are supplied or when they are of another
            // type, and every identifier is then lowered as a plain variable reference.
            var phrase = options.PhraseBindings as Meldero.Language.Church.PhraseBindings.PhraseBindingTable;

            var sequence = new SequenceDefinition
            {
                Name   = doc.SequenceName ?? string.Empty,
                Params = doc.Parameters.Count == 0
                    ? null
                    : doc.Parameters.Select(p => new SequenceParameter
                          {
                              Name   = p.Name,
                              AsType = p.AsType,
                          }).ToList(),
                Body = doc.Body.Select(s => EmitStatement(s, phrase)).ToList(),
            };

            // The schema, language and language-version header values are fixed constants and do
            // not come from the document or the options.
            return new CatenaSequenceFile
            {
                SchemaVersion   = "1.0",
                Language        = "catena",
                LanguageVersion = "1.0",
                Sequence        = sequence,
            };
        }

        // Self-validation hook — round-trip the IR through Newtonsoft and back.
        [Conditional("DEBUG")]
        private static void SelfValidate(IrDocument document)
        {
            _ = IrJson.Deserialize<IrDocument>(IrJson.Serialize(document));
        }

        /// <summary>
        /// Checks only the writer here, because EmitToObject checks the document and the options
        /// before anything is written.
        /// </summary>
        public void Emit(CalcDocument doc, TextWriter dest, EmitOptions options)
        {
            ArgumentNullException.ThrowIfNull(dest);
            var document = EmitToObject(doc, options);

            var settings = IrJson.CreateSettings();
            // PrettyPrint chooses indented or single-line JSON, and the same Formatting value is
            // applied to both the serializer settings and the writer below.
            settings.Formatting = options.PrettyPrint ? Formatting.Indented : Formatting.None;
            var serializer = JsonSerializer.Create(settings);

            // CloseOutput is false, so disposing this writer at the end of the method leaves dest
            // open; the caller still owns the stream.
            using var writer = new JsonTextWriter(dest)
            {
                Formatting = settings.Formatting,
                CloseOutput = false,
            };
            serializer.Serialize(writer, document);
            // Flushes buffered JSON into dest before returning, so the caller can read or close
            // dest straight away.
            writer.Flush();
        }

        // ------------------------------------------------------------------
        // AST → IR lowering
        // ------------------------------------------------------------------

        private IrStatement EmitStatement(CalcStatement s, Meldero.Language.Church.PhraseBindings.PhraseBindingTable? phrase)
        {
            // Nested bodies such as if, loop, repeat and when call back into this method, so their
            // statements also receive source and comment information, not only the top-level ones.
            var ir = LowerStatement(s, phrase);
            // The source line is always copied, but source text is set only when present; a null
            // leaves the IR statement's own default in place.
            ir.SourceLine = s.SourceLine;
            if (s.SourceText != null)
            {
                ir.SourceText = s.SourceText;
            }
            // The authored line comment is attached to the lowered statement, but never
            // to a comment statement itself (its text is already the Text member; wrapping
            // it would emit the same comment twice).
            if (s.CommentText != null && s is not CommentStmt)
            {
                ir.Comment = new LineComment
                {
                    Text = s.CommentText,
                    Position = s.CommentPosition,
                };
            }
            // Tape annotations are captured on the AST statement. Propagate
            // them onto the emitted IR.
            if (s.Annotation != null)
            {
                // The annotation string is wrapped in a TapeAnnotation object rather than being
                // stored as a bare string.
                ir.Annotation = new TapeAnnotation { Text = s.Annotation };
            }
            return ir;
        }

        /// <summary>
        /// Maps each AST statement type to its IR counterpart by pattern matching; an unrecognised
        /// statement type throws InvalidOperationException that names the type. Argument lists for
        /// command, API and sequence calls become null when empty, whereas expression-level
        /// function calls below always get a list. An output statement whose kind is neither
        /// Display nor Print falls to OutStatement. An ESet value is wrapped in a TextLiteral
        /// whatever its content.
        /// </summary>
        private IrStatement LowerStatement(CalcStatement s, Meldero.Language.Church.PhraseBindings.PhraseBindingTable? phrase) => s switch
        {
            AssignmentStmt a => new AssignmentStatement
            {
                Target      = new VariableReference { Name = a.Target.Name },
                TargetIndex = a.TargetIndex == null ? null : EmitExpr(a.TargetIndex, phrase),
                Expression  = EmitExpr(a.Expression, phrase),
                AsTarget    = a.AsTarget,
                AsKind      = a.AsKind,
            },

            ExpressionStmt es => new ExpressionStatement
            {
                Expression = EmitExpr(es.Expression, phrase),
            },

            CommentStmt c => new CommentStatement
            {
                Text = c.Text,
            },

            PromptStmt pp => new PromptStatement
            {
                PromptText   = pp.PromptText,
                Target       = new VariableReference { Name = pp.Target.Name },
                ExpectedType = pp.ExpectedType,
            },

            OutputStmt o => o.Kind switch
            {
                OutputKind.Display => new DisplayStatement { Expression = EmitExpr(o.Expression, phrase) },
                OutputKind.Print   => new PrintStatement   { Expression = EmitExpr(o.Expression, phrase) },
                _                  => new OutStatement     { Expression = EmitExpr(o.Expression, phrase) },
            },

            StoStmt st => new StoStatement
            {
                Expression = EmitExpr(st.Expression, phrase),
                Slot       = st.Slot,
            },

            RclStmt r => new RclStatement
            {
                Slot   = r.Slot,
                Target = r.Target == null ? null : new VariableReference { Name = r.Target.Name },
            },

            CommandStmt cm => new CommandCallStatement
            {
                Name = cm.Name,
                Args = cm.Args.Count == 0 ? null : cm.Args.Select(x => EmitExpr(x, phrase)).ToList(),
            },

            ApiStmt ap => new ApiCallStatement
            {
                Connector = ap.Connector,
                Function  = ap.Function,
                Args      = ap.Args.Count == 0 ? null : ap.Args.Select(x => EmitExpr(x, phrase)).ToList(),
                Target    = ap.Target == null ? null : new VariableReference { Name = ap.Target.Name },
            },

            CallStmt call => new CallStatement
            {
                SequenceName = call.SequenceName,
                Args         = call.Args.Count == 0 ? null : call.Args.Select(x => EmitExpr(x, phrase)).ToList(),
                Target       = call.Target == null ? null : new VariableReference { Name = call.Target.Name },
            },

            ReturnStmt ret => new ReturnStatement
            {
                Expression = ret.Expression == null ? null : EmitExpr(ret.Expression, phrase),
            },

            JumpStmt j => new JumpStatement { Label = j.Label },

            CheckpointStmt cp => new CheckpointStatement { Label = cp.Label },

            CheckStmt ck => new CheckStatement { RuleName = ck.RuleName },

            IfStmt iff => new IfStatement
            {
                Condition     = EmitExpr(iff.Condition, phrase),
                ThenBody      = iff.ThenBody.Select(x => EmitStatement(x, phrase)).ToList(),
                OtherwiseBody = iff.OtherwiseBody?.Select(x => EmitStatement(x, phrase)).ToList(),
            },

            LoopStmt loop => new LoopStatement
            {
                Count = EmitLoopCount(loop, phrase),
                Body  = loop.Body.Select(x => EmitStatement(x, phrase)).ToList(),
            },

            RepeatStmt rs => new RepeatStatement
            {
                Condition = EmitExpr(rs.Condition, phrase),
                Until     = rs.Until,
                Body      = rs.Body.Select(x => EmitStatement(x, phrase)).ToList(),
            },

            BreakStmt    _ => new BreakStatement(),
            ContinueStmt _ => new ContinueStatement(),

            WhenStmt ws => ws.RuleName is null
                ? (IrStatement)new WhenAlwaysStatement
                  {
                      // A when-statement with no rule name becomes WhenAlwaysStatement; one with a
                      // rule name becomes WhenRuleStatement carrying that name. Both lower the
                      // condition and the action list in the same way, and the cast gives the two
                      // branches of the conditional a common type.
                      Condition = EmitExpr(ws.Condition, phrase),
                      Action    = ws.Action.Select(x => EmitStatement(x, phrase)).ToList(),
                  }
                : new WhenRuleStatement
                  {
                      Condition = EmitExpr(ws.Condition, phrase),
                      RuleName  = ws.RuleName,
                      Action    = ws.Action.Select(x => EmitStatement(x, phrase)).ToList(),
                  },

            ESetStmt es => new ESetStatement
            {
                SettingName = es.SettingName,
                Value       = new TextLiteral { Value = es.Value },
            },

            _ => throw new InvalidOperationException(
                     $"Cannot lower statement {s.GetType().Name} to IR."),
        };

        /// <summary>
        /// Picks the count expression in a fixed order. A for-each loop with a source uses that
        /// source expression. Otherwise, a loop with an index variable and both bounds becomes a
        /// RangeExpression; for example, a loop over i from 1 to 5 yields From 1 and To 5. Anything
        /// else uses the Count expression, including a for-each loop whose source is null.
        /// </summary>
        private IrExpression EmitLoopCount(LoopStmt loop, Meldero.Language.Church.PhraseBindings.PhraseBindingTable? phrase)
        {
            if (loop.IsForEach && loop.Source is not null)
            {
                return EmitExpr(loop.Source, phrase);
            }

            // The property pattern requires all three members to be non-null; if any one is
            // missing, the loop falls through to Count.
            if (loop is { IndexVar: not null, From: not null, To: not null })
            {
                return new RangeExpression
                {
                    From = EmitExpr(loop.From, phrase),
                    To   = EmitExpr(loop.To, phrase),
                };
            }

            return EmitExpr(loop.Count, phrase);
        }

        /// <summary>
        /// Literals copy their values directly, and compound expressions recurse on their operands,
        /// so the IR tree keeps the same shape as the AST. A QueryExpr is rewritten as a
        /// DottedMethodCall named "where" on the lowered source. Its first argument is a variable
        /// reference naming the query variable, and its second is the lowered predicate. An
        /// unrecognised expression type throws InvalidOperationException.
        /// </summary>
        private IrExpression EmitExpr(CalcExpression e, Meldero.Language.Church.PhraseBindings.PhraseBindingTable? phrase) => e switch
        {
            NumberExpr n => new NumberLiteral { Value = n.Value, Type = n.NumberType },
            MoneyExpr m  => new MoneyLiteral  { Value = m.Value, Currency = m.Currency },

            QuantityExpr q => new QuantityLiteral
            {
                Value          = q.Value,
                UnitExpression = q.UnitExpression,
            },

            DurationExpr d => new DurationLiteral { Value = d.Value, Unit = d.Unit },
            TimeExpr t     => new TimeLiteral     { Value = t.Value },

            TextExpr te  => new TextLiteral     { Value = te.Value },
            BoolExpr b   => new BoolLiteral     { Value = b.Value },
            BagExpr bag  => new BagLiteral      { Elements = bag.Elements.Select(x => EmitExpr(x, phrase)).ToList() },

            IdentifierExpr i => EmitIdentifier(i, phrase),

            AnsExpr ax       => new AnsReference { IsCurrent = ax.IsCurrent, Index = ax.Index },

            BinaryExpr bin  => new BinaryOperator
            {
                Op    = bin.Op,
                Left  = EmitExpr(bin.Left, phrase),
                Right = EmitExpr(bin.Right, phrase),
            },

            UnaryExpr u => new UnaryOperator
            {
                Op      = u.Op,
                Operand = EmitExpr(u.Operand, phrase),
            },

            AsExpr a => new AsConversion
            {
                Operand    = EmitExpr(a.Operand, phrase),
                Target     = a.Target,
                TargetKind = a.TargetKind,
            },

            CallExpr c => new FunctionCall
            {
                Name = c.Name,
                Args = c.Args.Select(x => EmitExpr(x, phrase)).ToList(),
            },

            IndexExpr ix => new IndexExpression
            {
                Receiver = EmitExpr(ix.Receiver, phrase),
                Index    = EmitExpr(ix.Index, phrase),
            },

            PropertyExpr p => new PropertyAccess
            {
                Receiver = EmitExpr(p.Receiver, phrase),
                Property = p.Property,
            },

            QueryExpr query => new DottedMethodCall
            {
                Receiver = EmitExpr(query.Source, phrase),
                Method = "where",
                Args =
                [
                    new VariableReference { Name = query.Variable },
                    EmitExpr(query.Predicate, phrase),
                ],
            },

            _ => throw new InvalidOperationException(
                     $"Cannot lower expression {e.GetType().Name} to IR."),
        };

        /// <summary>
        /// When a table is present and resolves the name, the result is a PhraseBinding that keeps
        /// both the resolved phrase and the original identifier. Otherwise, including when there is
        /// no table, the identifier becomes a VariableReference with the same name.
        /// </summary>
        private static IrExpression EmitIdentifier(
            IdentifierExpr id,
            Meldero.Language.Church.PhraseBindings.PhraseBindingTable? phrase)
        {
            if (phrase is not null && phrase.TryResolveIdentifier(id.Name, out var phraseName))
            {
                return new PhraseBinding { Phrase = phraseName, BoundIdentifier = id.Name };
            }
            return new VariableReference { Name = id.Name };
        }
    }
}
