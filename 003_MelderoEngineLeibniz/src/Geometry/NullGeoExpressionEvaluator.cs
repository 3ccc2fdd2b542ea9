/*
 * Evaluator that evaluates nothing: both methods set the output to zero and return false. It
 * serves as the fallback when no evaluator is supplied.
 */
namespace Meldero.Engine.Leibniz.Geometry;

public sealed class NullGeoExpressionEvaluator : IGeoExpressionEvaluator
{
    public static NullGeoExpressionEvaluator Instance { get; } = new();

    public bool TryEvaluateFunction(string expressionKey, decimal x, out decimal y)
    {
        y = default;
        return false;
    }

    public bool TryEvaluateExpression(string expressionKey, IReadOnlyDictionary<string, decimal> inputs, out decimal result)
    {
        result = default;
        return false;
    }
}
