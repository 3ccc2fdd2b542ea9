/*
 * Evaluates expressions looked up by key, either at one decimal x or over named inputs.
 */
namespace Meldero.Engine.Leibniz.Geometry;

public interface IGeoExpressionEvaluator
{
    bool TryEvaluateFunction(string expressionKey, decimal x, out decimal y);

    bool TryEvaluateExpression(string expressionKey, IReadOnlyDictionary<string, decimal> inputs, out decimal result);
}
