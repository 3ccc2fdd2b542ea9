namespace Meldero.Engine.Leibniz;

/// <summary>Arity and category metadata for a registered engine function.</summary>
public sealed record FunctionDescriptor(
    string Name,
    int MinArity,
    int MaxArity,
    string Category,
    bool IsRefreshable = false);
