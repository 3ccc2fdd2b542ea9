using Meldero.Engine.Connectors.Registry;

namespace Meldero.Engine.Leibniz.Operators;

/// <summary>
/// A <see cref="ConnectorOperator"/>-derived operator that asks a
/// language-model provider connector for one completion.
/// </summary>
public sealed class LlmCallOperator(IConnectorRegistry registry, IConnectorContext context) : ConnectorOperator(registry, context)
{
    public const string CompleteFunction = "complete";

    /// <summary>
    /// Reports the one completion — a <c>Text</c> value.
    /// </summary>
    /// <param name="providerId">
    /// The provider's own connector id.
    /// </param>
    public async Task<EngineResult<Value>> CompleteAsync(string providerId, string model, string prompt)
    {
        ArgumentNullException.ThrowIfNull(providerId);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(prompt);
        // The connector is chosen by the caller's providerId, so any registered connector exposing
        // complete can serve; model comes before prompt.
        var result = await InvokeAsync(
            providerId,
            CompleteFunction,
            new[] { ConnectorValue.Text(model), ConnectorValue.Text(prompt) }).ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            return EngineResult<Value>.Fail(result.Error);
        }

        return EngineResult<Value>.Ok(Value.Text(result.Value.AsText()));
    }
}
