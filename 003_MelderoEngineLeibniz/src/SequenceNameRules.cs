namespace Meldero.Engine.Leibniz;

/// <summary>
/// The reserved words a sequence may not be named after (E1005, spec §13.4).
/// </summary>
public static class SequenceNameRules
{
    /// <summary>Keywords match regardless of case.</summary>
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "IF", "OTHERWISE", "END", "UNLESS", "REPEAT", "WITH",
        "FROM", "TO", "WHILE", "UNTIL", "FOR", "EACH", "IN",
        "TIMES", "BREAK", "CONTINUE",
        "JUMP", "CHECKPOINT", "SEQUENCE", "CALL", "RETURN",
        "WHEN", "ALWAYS", "AS", "RULE", "CHECK", "ESET",
        "AND", "OR", "NOT",
        "WHERE", "ALL", "TRUE", "FALSE",
        "BAG", "ANS", "PROMPT", "DISPLAY", "PRINT", "OUT",
        "API", "STO", "RCL", "CURRENCY",
    };

    public static bool IsReserved(string name) => Reserved.Contains(name);
}
