namespace Meldero.Engine.Connectors.Llm;

/// <summary>
/// A concrete model id and, where pinned, the vendor's reasoning level.
/// </summary>
[Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed record LlmModelTier(string Model, string? ReasoningEffort);

/// <summary>
/// The answer of a health probe.
/// </summary>
public sealed record HealthStatus(bool IsHealthy, string Message)
{
    public static HealthStatus Healthy(string message) => new(true, message);

    public static HealthStatus Unhealthy(string message) => new(false, message);
}
