namespace Meldero.Engine.Leibniz.Units;

/// <summary>
/// Diagnostic for a case-sensitive unit symbol that was declared in more than one enumerated
/// <see cref="UnitDomain"/>.
/// </summary>
/// <param name="Spelling">The case-sensitive symbol that was declared in multiple domains.</param>
public sealed record UnitConflictWarning(string Spelling);
