namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>
/// A step letter's text is a sequence of parts: verb keywords (the green
/// column-1 words), plain symbols and literals, quoted strings (rendered yellow
/// like the Prompt editor's string color), and reference chips - a number that
/// names a variable (blue italic, dotted underline) or a constant (amber) instead
/// of reading as a literal. Operators may carry their own token-stream pointer:
/// the single-size recorder uses that to show token highlighting and caret
/// placement at the formula envelope rather than only on the adjacent number.
/// </summary>
public enum RecorderStepPartKind { Keyword, Text, QuotedString, Chip, Operator }
