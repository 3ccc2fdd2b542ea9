/*
 * Builds an edit form for each kind of block statement: a title, labelled fields pre-filled by
 * rendering the statement's current expressions back to text, and an Apply delegate. Describe
 * picks the form by matching the statement's runtime type, and the first matching arm wins. Apply
 * later receives a containing list and index like those BlockNavigation.TryLocate returns, the
 * edited strings in field order, and the parser delegates from BlockEditServices. Each Apply
 * checks and parses its inputs before it touches the document, so a returned message leaves the
 * document unchanged. On success it edits the node in place or swaps it in the list, then returns
 * null.
 */
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using Meldero.Desktop.Localisation;
using Meldero.Language.Church.Ast;

namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>One labelled input in a block's edit form.</summary>
public sealed record BlockEditField(string Label, string Value);

/// <summary>The language services a form's apply action parses its values with.</summary>
public sealed class BlockEditServices
{
    /// <summary>Parses one expression; <c>null</c> when the text is not a valid expression.</summary>
    public required Func<string, CalcExpression?> ParseExpression { get; init; }

    /// <summary>Parses a list of statements; <c>null</c> when the text cannot be parsed.</summary>
    public required Func<string, IReadOnlyList<CalcStatement>?> ParseStatements { get; init; }
}

/// <summary>
/// A block statement's identity and its form: an ordered list of fields plus the
/// action that turns the (possibly edited) values into a replacement statement.
/// </summary>
public sealed class BlockEditForm
{
    /// <summary>The form's title (the statement's kind, in words).</summary>
    public required string Title { get; init; }

    /// <summary>The editable fields, in order, pre-filled with current values.</summary>
    public required IReadOnlyList<BlockEditField> Fields { get; init; }

    /// <summary>
    /// Applies the edited values to the statement at <c>index</c> of
    /// <c>parent</c>, in place or by replacing it, using the language
    /// services; returns a message when the values are invalid — otherwise
    /// <c>null</c>.
    /// </summary>
    public required Func<List<CalcStatement>, int, IReadOnlyList<string>, BlockEditServices, string?> Apply { get; init; }
}

/// <summary>
/// Edit-form definitions for the document's statement kinds. Any other
/// statement falls back to a whole-statement re-parse.
/// </summary>
public static class BlockEditForms
{
    /// <summary>
    /// Accepts an ASCII letter or underscore followed by letters, digits or underscores: "_x1"
    /// matches, but "1x", "a-b" and "" do not. Callers trim first, which also matters because $
    /// still matches before a trailing newline.
    /// </summary>
    private static readonly Regex IdentifierShape = new("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

    /// <summary>Describes a block's statement: its title, editable fields and apply action.</summary>
    public static BlockEditForm Describe(CalcStatement statement) => statement switch
    {
        OutputStmt output => Form(
            Localisation.StringTranslate.Tr("{0} statement", output.Kind.ToString().ToUpperInvariant()),
            [new BlockEditField(Localisation.StringTranslate.Tr("Value"), Render(output.Expression))],
            (parent, index, values, services) =>
            {
                // The kind is read from the node now at parent[index], not from the captured
                // statement. If a different statement type sits there when Apply runs, this cast
                // throws.
                var keyword = ((OutputStmt)parent[index]).Kind.ToString().ToUpperInvariant();
                // The statement parser gets the whole statement text, made from the upper-cased
                // kind keyword, a space, then the user's value. For a value of 1+2 the parser sees
                // the keyword followed by " 1+2".
                var parsed = services.ParseStatements($"{keyword} {values[0]}");
                // A null result gives a null Count, which is not 1. So a parse failure, several
                // statements or a non-output statement all return the message. parsed[0] is read
                // only once exactly one statement came back.
                if (parsed?.Count != 1 || parsed[0] is not OutputStmt replacement)
                {
                    return Localisation.StringTranslate.Tr("Enter a valid value (text and/or an expression).");
                }

                // Output nodes are replaced, not edited, so the old node object leaves the list.
                parent[index] = replacement;
                return null;
            }),

        PromptStmt prompt => Form(
            Localisation.StringTranslate.Tr("{0} statement", "PROMPT"),
            [
                new BlockEditField(Localisation.StringTranslate.Tr("Message"), prompt.PromptText ?? string.Empty),
                new BlockEditField(Localisation.StringTranslate.Tr("Variable"), prompt.Target.Name),
            ],
            (parent, index, values, _) =>
            {
                // values follow the field order above, so index 1 is the variable and index 0 the
                // message.
                var variable = values[1].Trim();
                if (!IdentifierShape.IsMatch(variable))
                {
                    return Localisation.StringTranslate.Tr("The variable must be a name (letters, digits, underscore).");
                }

                var node = (PromptStmt)parent[index];
                // A blank or whitespace-only message is stored as null, matching the empty field
                // shown for a null prompt. Any other message keeps its spaces, since it is not
                // trimmed.
                node.PromptText = string.IsNullOrWhiteSpace(values[0]) ? null : values[0];
                // The name is changed on the existing target object, so other holders of that
                // object see the rename.
                node.Target.Name = variable;
                return null;
            }),

        AssignmentStmt { TargetIndex: null } assignment => Form(
            Localisation.StringTranslate.Tr("Set a variable"),
            [
                new BlockEditField(Localisation.StringTranslate.Tr("Variable"), assignment.Target.Name),
                new BlockEditField(Localisation.StringTranslate.Tr("Value"), Render(assignment.Expression)),
            ],
            (parent, index, values, services) =>
            {
                // Only assignments with a null TargetIndex reach this form; indexed assignments
                // fall through to the whole-statement fallback.
                var variable = values[0].Trim();
                if (!IdentifierShape.IsMatch(variable))
                {
                    return Localisation.StringTranslate.Tr("The variable must be a name (letters, digits, underscore).");
                }

                // The name is checked before the value is parsed, so when both are wrong the name
                // message is returned.
                var value = services.ParseExpression(values[1]);
                if (value is null)
                {
                    return Localisation.StringTranslate.Tr("Enter a valid value expression.");
                }

                // Both checks have passed, so the two fields are written together and a rejected
                // edit never leaves half a change.
                var node = (AssignmentStmt)parent[index];
                node.Target.Name = variable;
                node.Expression = value;
                return null;
            }),

        StoStmt store => Form(
            Localisation.StringTranslate.Tr("Store a value"),
            [
                new BlockEditField(Localisation.StringTranslate.Tr("Value"), Render(store.Expression)),
                new BlockEditField(Localisation.StringTranslate.Tr("Variable"), store.Slot),
            ],
            (parent, index, values, services) =>
            {
                // Here the field order is value then variable, so the slot comes from index 1 and
                // the expression from index 0.
                var slot = values[1].Trim();
                if (!IdentifierShape.IsMatch(slot))
                {
                    return Localisation.StringTranslate.Tr("The variable must be a name (letters, digits, underscore).");
                }

                var value = services.ParseExpression(values[0]);
                if (value is null)
                {
                    return Localisation.StringTranslate.Tr("Enter a valid value expression.");
                }

                var node = (StoStmt)parent[index];
                node.Expression = value;
                node.Slot = slot;
                return null;
            }),

        RclStmt recall => Form(
            Localisation.StringTranslate.Tr("Recall a variable"),
            [
                new BlockEditField(Localisation.StringTranslate.Tr("Variable"), recall.Slot),
                new BlockEditField(Localisation.StringTranslate.Tr("Into (optional)"), recall.Target?.Name ?? string.Empty),
            ],
            (parent, index, values, _) =>
            {
                var slot = values[0].Trim();
                if (!IdentifierShape.IsMatch(slot))
                {
                    return Localisation.StringTranslate.Tr("The variable must be a name (letters, digits, underscore).");
                }

                var target = values[1].Trim();
                // An empty target skips the name check and later clears the target; only a
                // non-empty target must have the name shape.
                if (target.Length > 0 && !IdentifierShape.IsMatch(target))
                {
                    return Localisation.StringTranslate.Tr("The target must be a name (letters, digits, underscore).");
                }

                var node = (RclStmt)parent[index];
                node.Slot = slot;
                // A new IdentifierExpr is built rather than renaming the old one, because the old
                // target may be null.
                node.Target = target.Length == 0 ? null : new IdentifierExpr { Name = target };
                return null;
            }),

        ReturnStmt ret => Form(
            Localisation.StringTranslate.Tr("Return"),
            [new BlockEditField(Localisation.StringTranslate.Tr("Value (optional)"), ret.Expression is null ? string.Empty : Render(ret.Expression))],
            (parent, index, values, services) =>
            {
                var node = (ReturnStmt)parent[index];
                // Blank or whitespace-only text removes the return value without any parsing,
                // mirroring the empty field shown for a return with no value.
                if (string.IsNullOrWhiteSpace(values[0]))
                {
                    node.Expression = null;
                    return null;
                }

                var value = services.ParseExpression(values[0]);
                if (value is null)
                {
                    return Localisation.StringTranslate.Tr("Enter a valid value expression (or leave blank).");
                }

                node.Expression = value;
                return null;
            }),

        CheckpointStmt checkpoint => Form(
            Localisation.StringTranslate.Tr("Checkpoint label"),
            [new BlockEditField(Localisation.StringTranslate.Tr("Label"), checkpoint.Label)],
            (parent, index, values, _) =>
            {
                // Labels are trimmed and held to the same name shape as variables.
                var label = values[0].Trim();
                if (!IdentifierShape.IsMatch(label))
                {
                    return Localisation.StringTranslate.Tr("The label must be a name (letters, digits, underscore).");
                }

                ((CheckpointStmt)parent[index]).Label = label;
                return null;
            }),

        ExpressionStmt expression => Form(
            Localisation.StringTranslate.Tr("Expression"),
            [new BlockEditField(Localisation.StringTranslate.Tr("Expression"), Render(expression.Expression))],
            (parent, index, values, services) =>
            {
                // Only the expression is replaced; the ExpressionStmt node itself stays in the
                // list.
                var value = services.ParseExpression(values[0]);
                if (value is null)
                {
                    return Localisation.StringTranslate.Tr("Enter a valid expression.");
                }

                ((ExpressionStmt)parent[index]).Expression = value;
                return null;
            }),

        IfStmt when_ => ConditionForm(
            Localisation.StringTranslate.Tr("IF condition"),
            Render(when_.Condition),
            (node, expression) => ((IfStmt)node).Condition = expression),

        RepeatStmt until => ConditionForm(
            until.Until ? Localisation.StringTranslate.Tr("REPEAT UNTIL condition") : Localisation.StringTranslate.Tr("WHILE condition"),
            Render(until.Condition),
            (node, expression) => ((RepeatStmt)node).Condition = expression),

        WhenStmt rule => Form(
            Localisation.StringTranslate.Tr("WHEN rule"),
            [
                new BlockEditField(Localisation.StringTranslate.Tr("Condition"), Render(rule.Condition)),
                new BlockEditField(Localisation.StringTranslate.Tr("Rule name (optional)"), rule.RuleName ?? string.Empty),
            ],
            (parent, index, values, services) =>
            {
                // The condition must parse; the rule name is only trimmed, never checked.
                var condition = services.ParseExpression(values[0]);
                if (condition is null)
                {
                    return Localisation.StringTranslate.Tr("Enter a valid condition.");
                }

                var node = (WhenStmt)parent[index];
                node.Condition = condition;
                var name = values[1].Trim();
                // A name that is empty after trimming is stored as null, so entering only spaces
                // clears the rule name.
                node.RuleName = name.Length == 0 ? null : name;
                return null;
            }),

        LoopStmt loop => DescribeLoop(loop),

        // Any other statement: edit its whole text.
        _ => Fallback(statement),
    };

    /// <summary>A repeat block's edit form: the counted or the for-each source spec.</summary>
    private static BlockEditForm DescribeLoop(LoopStmt loop)
    {
        // The for-each flag wins: a for-each loop is given this form even when it has an index
        // variable.
        if (loop.IsForEach)
        {
            return Form(
                Localisation.StringTranslate.Tr("For each"),
                [
                    new BlockEditField(Localisation.StringTranslate.Tr("Variable"), loop.IndexVar ?? string.Empty),
                    new BlockEditField(Localisation.StringTranslate.Tr("In"), loop.Source is null ? string.Empty : Render(loop.Source)),
                ],
                (parent, index, values, services) =>
                {
                    var variable = values[0].Trim();
                    if (!IdentifierShape.IsMatch(variable))
                    {
                        return Localisation.StringTranslate.Tr("The loop variable must be a name (letters, digits, underscore).");
                    }

                    var source = services.ParseExpression(values[1]);
                    if (source is null)
                    {
                        return Localisation.StringTranslate.Tr("Enter a valid collection to iterate.");
                    }

                    var node = (LoopStmt)parent[index];
                    node.IndexVar = variable;
                    node.Source = source;
                    return null;
                });
        }

        // A loop that is not for-each but has a counter variable gets the three-field counter
        // form.
        if (loop.IndexVar is not null)
        {
            return Form(
                Localisation.StringTranslate.Tr("Repeat with counter"),
                [
                    new BlockEditField(Localisation.StringTranslate.Tr("Variable"), loop.IndexVar),
                    new BlockEditField(Localisation.StringTranslate.Tr("From"), loop.From is null ? string.Empty : Render(loop.From)),
                    new BlockEditField(Localisation.StringTranslate.Tr("To"), loop.To is null ? string.Empty : Render(loop.To)),
                ],
                (parent, index, values, services) =>
                {
                    var variable = values[0].Trim();
                    if (!IdentifierShape.IsMatch(variable))
                    {
                        return Localisation.StringTranslate.Tr("The loop variable must be a name (letters, digits, underscore).");
                    }

                    // Both bounds are parsed before either is checked, and one message covers
                    // both, so the message does not say which bound failed.
                    var from = services.ParseExpression(values[1]);
                    var to = services.ParseExpression(values[2]);
                    if (from is null || to is null)
                    {
                        return Localisation.StringTranslate.Tr("Enter valid From and To expressions.");
                    }

                    var node = (LoopStmt)parent[index];
                    node.IndexVar = variable;
                    node.From = from;
                    node.To = to;
                    return null;
                });
        }

        // Any remaining loop is treated as counted and gets a single repeat-count field.
        return Form(
            Localisation.StringTranslate.Tr("Repeat N times"),
            [new BlockEditField(Localisation.StringTranslate.Tr("Times"), Render(loop.Count))],
            (parent, index, values, services) =>
            {
                var count = services.ParseExpression(values[0]);
                if (count is null)
                {
                    return Localisation.StringTranslate.Tr("Enter a valid repeat count.");
                }

                ((LoopStmt)parent[index]).Count = count;
                return null;
            });
    }

    /// <summary>Re-parses a whole statement from one editable text (the fallback path).</summary>
    private static BlockEditForm Fallback(CalcStatement statement)
        => Form(
            Localisation.StringTranslate.Tr("Edit statement"),
            [new BlockEditField(Localisation.StringTranslate.Tr("Statement"), statement.SourceText ?? CatenaBlockBuilder.RenderStatementLabel(statement))],
            (parent, index, values, services) =>
            {
                // The text may parse into several statements, and together they take the old
                // statement's place.
                var parsed = services.ParseStatements(values[0]);
                // The property pattern rejects both a null result and an empty list, so blank text
                // cannot delete the statement.
                if (parsed is not { Count: > 0 })
                {
                    return Localisation.StringTranslate.Tr("The statement could not be parsed.");
                }

                // Removing and then inserting at the same index puts the new statements where the
                // old one was. If parsing yields 2 statements at index 3, they land at 3 and 4 and
                // the sibling that was at 4 moves to 5. This shifts the flattened indices that
                // BlockNavigation counts for later blocks.
                parent.RemoveAt(index);
                parent.InsertRange(index, parsed);
                return null;
            });

    /// <summary>A form editing one condition expression.</summary>
    private static BlockEditForm ConditionForm(string title, string current, Action<CalcStatement, CalcExpression> setCondition)
        => Form(
            title,
            [new BlockEditField(Localisation.StringTranslate.Tr("Condition"), current)],
            (parent, index, values, services) =>
            {
                // IF and REPEAT/WHILE share this form. Each passes a setter that casts the node to
                // its own type and assigns the parsed condition.
                var condition = services.ParseExpression(values[0]);
                if (condition is null)
                {
                    return Localisation.StringTranslate.Tr("Enter a valid condition.");
                }

                setCondition(parent[index], condition);
                return null;
            });

    /// <summary>
    /// Packages a title, fields and an Apply delegate into a BlockEditForm; every form above is
    /// built through here.
    /// </summary>
    private static BlockEditForm Form(
        string title,
        IReadOnlyList<BlockEditField> fields,
        Func<List<CalcStatement>, int, IReadOnlyList<string>, BlockEditServices, string?> apply)
        => new()
        {
            Title = title,
            Fields = fields,
            Apply = apply,
        };

    /// <summary>Renders a value expression back to its source text for a field's initial value.</summary>
    private static string Render(CalcExpression expression)
        => CatenaBlockBuilder.RenderExpression(expression);
}

/// <summary>One editable field of a block's edit form: its label and its current value.</summary>
[Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed partial class BlockEditFieldViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit's source generator turns this field into a public Value property that raises
    /// change notifications when it is set.
    /// </summary>
    [ObservableProperty]
    private string _value;

    public BlockEditFieldViewModel(string label, string value)
    {
        // A null label or value becomes an empty string, so bindings always receive a string.
        Label = label ?? string.Empty;
        // The backing field is set directly, so construction raises no change notification.
        _value = value ?? string.Empty;
    }

    /// <summary>
    /// The label is fixed once constructed; only Value changes as the user edits.
    /// </summary>
    public string Label { get; }
}
