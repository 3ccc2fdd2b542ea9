/*
 * Resolves unit spellings by checking runtime user units first and otherwise passing the text to
 * the compound parser, with the embedded catalogue behind both. User units are keyed by their
 * display spelling and may not shadow a catalogue symbol. Such attempts are recorded as conflicts
 * instead of being added.
 */
using System.Collections.Immutable;
using Meldero.Engine.Leibniz.Units.Parser;

namespace Meldero.Engine.Leibniz.Units;

/// <summary>
/// The production unit registry: resolves unit expressions against the embedded catalogue and any
/// user units added at runtime.
/// </summary>
public sealed class UnitRegistry : IUnitRegistry
{
    private readonly Dictionary<string, Unit> _userUnits = new(StringComparer.Ordinal);
    private readonly List<UnitConflictWarning> _conflicts = new();

    public IReadOnlyList<UnitConflictWarning> Conflicts => _conflicts;

    public Unit Resolve(string expr)
    {
        ArgumentNullException.ThrowIfNull(expr);
        string trimmed = expr.Trim();
        // The user lookup uses the trimmed text, but the parser receives the original expression.
        if (_userUnits.TryGetValue(trimmed, out Unit? userUnit))
        {
            return userUnit;
        }

        return CompoundUnitParser.Parse(expr);
    }

    public void Add(Unit unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        string key = unit.DisplayString;
        if (string.IsNullOrEmpty(key))
        {
            throw new ArgumentException("A user unit must carry a non-empty display spelling.", nameof(unit));
        }

        if (UnitCatalog.BySymbol.ContainsKey(key))
        {
            _conflicts.Add(new UnitConflictWarning(key));
            return;
        }

        // A second unit with the same spelling replaces the first one without a warning.
        _userUnits[key] = unit;
    }

    /// <summary>The catalogue's categories with their tokens, in catalogue order.</summary>
    public static IReadOnlyList<UnitCategory> Categories { get; } =
        UnitCatalog.AllEntries.Select(e => e.Category).Distinct().Select(n => UnitCatalog.ByCategory[n]).ToList();

    public IEnumerable<Unit> Enumerate()
    {
        foreach (UnitCatalogEntry entry in UnitCatalog.AllEntries)
        {
            yield return UnitCatalog.ToUnit(entry);
        }

        // Catalogue entries come first, in file order, followed by user units in ordinal key
        // order, so the sequence is the same on every call until units are added.
        foreach (string key in _userUnits.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            yield return _userUnits[key];
        }
    }

    /// <summary>Adds user units from their persisted form.</summary>
    public UnitRegistry LoadUserUnits(IEnumerable<UserUnitDto> dtos)
    {
        ArgumentNullException.ThrowIfNull(dtos);
        foreach (UserUnitDto dto in dtos)
        {
            // Each unit goes through Add, so a clash with a catalogue symbol is recorded in
            // Conflicts instead of throwing.
            Add(dto.ToUnit());
        }

        return this;
    }
}
