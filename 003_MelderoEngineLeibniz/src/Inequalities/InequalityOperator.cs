/*
 * The four strict and non-strict comparison operators.
 */
namespace Meldero.Engine.Leibniz.Inequalities;

public enum InequalityOperator
{
    Lt,
    Gt,
    Le,
    Ge
}
