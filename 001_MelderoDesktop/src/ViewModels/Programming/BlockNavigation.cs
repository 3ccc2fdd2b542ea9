using Meldero.Language.Church.Ast;

namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>
/// Walks the whole document in order, counting every statement including the
/// nested ones, so a block's statement index resolves back to the document's
/// own statement.
/// </summary>
public static class BlockNavigation
{
    /// <summary>Locates the document statement a block denotes, as its containing list and index.</summary>
    public static bool TryLocate(CalcDocument document, int statementIndex, out List<CalcStatement> parent, out int index)
    {
        // Statements are numbered in pre-order, each parent before its nested bodies. For [A, If B
        // {C, D} else {E}, F] this gives A=0, B=1, C=2, D=3, E=4, F=5.
        var counter = 0;
        return TryLocateIn(document.Body, statementIndex, ref counter, out parent, out index);
    }

    private static bool TryLocateIn(List<CalcStatement> body, int target, ref int counter, out List<CalcStatement> parent, out int index)
    {
        for (var i = 0; i < body.Count; i++)
        {
            // The test comes before the increment, so a statement matches at the count reached
            // before it is counted.
            if (counter == target)
            {
                parent = body;
                index = i;
                return true;
            }

            // Counting happens before descending, so nested statements number after their parent.
            counter++;
            foreach (var child in ChildLists(body[i]))
            {
                // The counter is shared by reference, so numbering carries on across nested bodies
                // and siblings.
                if (TryLocateIn(child, target, ref counter, out parent, out index))
                {
                    return true;
                }
            }
        }

        // Reached for an out-of-range or negative index. Callers must check the result before
        // using parent.
        parent = null!;
        index = -1;
        return false;
    }

    /// <summary>A statement's nested bodies, in order (then body before otherwise body).</summary>
    public static IEnumerable<List<CalcStatement>> ChildLists(CalcStatement statement)
    {
        // This yield order fixes the numbering. Reordering it renumbers every statement after an
        // IfStmt's then body.
        switch (statement)
        {
            case IfStmt branch:
                yield return branch.ThenBody;
                // A missing otherwise body adds no statements to the count.
                if (branch.OtherwiseBody is not null)
                {
                    yield return branch.OtherwiseBody;
                }

                break;
            case LoopStmt loop:
                yield return loop.Body;
                break;
            case RepeatStmt repeat:
                yield return repeat.Body;
                break;
            case WhenStmt rule:
                yield return rule.Action;
                break;
        }
    }
}
