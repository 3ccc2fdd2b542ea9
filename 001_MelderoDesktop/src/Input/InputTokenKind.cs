/*
 * Internal token classes of the input line, with each parenthesis side and function openers kept
 * apart.
 */
namespace Meldero.Desktop.Input;

internal enum InputTokenKind { Number, Operator, OpenParen, CloseParen, FunctionOpen }
