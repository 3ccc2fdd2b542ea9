namespace Meldero.Desktop.Integration;

/// <summary>What a <see cref="IDefaultCalculatorRegistration.Read"/> found: the state and, for
/// <see cref="DefaultCalculatorState.RegisteredOther"/>, the program that holds the association.</summary>
public sealed record DefaultCalculatorStatus(DefaultCalculatorState State, string? Owner = null);
