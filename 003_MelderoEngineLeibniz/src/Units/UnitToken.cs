using Meldero.Build;
namespace Meldero.Engine.Leibniz.Units;

/// <summary>
/// Identity of an atomic unit symbol within an enumerated <see cref="UnitDomain"/>. Two tokens are
/// equal iff Symbol and Domain both match (record equality uses the default string comparer, which
/// is ordinal for <see cref="string.Equals(string?, string?)"/>). Excluded from obfuscation.
/// </summary>
/// <param name="Symbol">The unit spelling, for example <c>m</c> or <c>kg</c>.</param>
/// <param name="Domain">The enumerated domain the symbol belongs to.</param>
[ReactorObfuscation(Exclude = true)]
public readonly record struct UnitToken(string Symbol, UnitDomain Domain);
