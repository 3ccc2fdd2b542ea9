/*
 * Small enums for structured input: template shapes, navigation directions, parenthesis sides,
 * computer-algebra operations and the four arithmetic operators.
 */
namespace Meldero.Desktop.Input;

public enum TemplateKind { Fraction, Root, Power, Integral, Sum, Diff }
public enum NavigateDirection { Left, Right, Up, Down }
public enum ParenSide { None, Open, Close }
public enum CasOperation
{
    Expand, Factor, Simplify, Collect, Apart, Subst, Differentiate, PartialDifferentiate,
    Integrate, Limit, Sum, Series, Solve, NSolve, DSolve, Laplace, InverseLaplace, ZTransform,
    Assign
}
public enum OperatorKind { Add, Subtract, Multiply, Divide }
