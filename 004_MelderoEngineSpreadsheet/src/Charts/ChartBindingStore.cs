/*
 * Keeps the chart bindings for one sheet in an ordered list with unique ids, and resolves any
 * binding by handing it and this sheet to ChartDatasetResolver. Lookups by id read the same list,
 * so a binding must be added before it can be resolved by id.
 */
using Meldero.Engine.Spreadsheet.Model;
using Meldero.Engine.Spreadsheet.Recalc;

namespace Meldero.Engine.Spreadsheet.Charts;

// ══════════════════════════════════════════════════════════════════════
// ChartBindingStore — binding CRUD for a sheet, plus convenience
// resolution against the sheet's current state.
// ══════════════════════════════════════════════════════════════════════

public sealed class ChartBindingStore
{
    private readonly SheetModel _sheet;
    private readonly List<ChartBinding> _bindings = [];

    public ChartBindingStore(SheetModel sheet)
    {
        _sheet = sheet ?? throw new ArgumentNullException(nameof(sheet));
    }

    public void AddBinding(ChartBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        // Ids compare case-sensitively, so "a" and "A" can coexist; a duplicate throws and leaves
        // the list unchanged.
        if (_bindings.Any(b => string.Equals(b.Id, binding.Id, StringComparison.Ordinal)))
            throw new ArgumentException(
                $"A chart binding with id '{binding.Id}' already exists on this sheet.",
                nameof(binding));
        _bindings.Add(binding);
    }

    public bool RemoveBinding(string id)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        // AddBinding rejects duplicates, so at most one entry matches; an unknown id returns
        // false.
        return _bindings.RemoveAll(b => string.Equals(
            b.Id, id, StringComparison.Ordinal)) > 0;
    }

    /// <summary>
    /// Each read builds a fresh array, so callers can't change the store's list through it.
    /// </summary>
    public IReadOnlyList<ChartBinding> Bindings => _bindings.ToArray();

    /// <summary>Resolve one binding against the current sheet state:
    /// essentials and, for histograms, resolved bins.</summary>
    public ResolvedDataset Resolve(ChartBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        // The binding need not be in the store; it is resolved against this sheet either way.
        return ChartDatasetResolver.Resolve(binding, _sheet);
    }

    public ResolvedDataset Resolve(string id)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        var binding = _bindings.FirstOrDefault(b => string.Equals(
            b.Id, id, StringComparison.Ordinal))
            ?? throw new ArgumentException($"No chart binding with id '{id}' on this sheet.", nameof(id));
        return Resolve(binding);
    }

    /// <summary>The type-picker filter for a set of source ranges.</summary>
    public static IReadOnlyList<ChartType> ValidChartTypes(
        IReadOnlyList<CellRange> sourceRanges)
        => ChartShapeValidation.ValidTypesFor(sourceRanges);
}
