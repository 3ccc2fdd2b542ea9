using Meldero.Engine.Leibniz;
using Meldero.Engine.Spreadsheet.Model;
using Meldero.Engine.Spreadsheet.Recalc;

namespace Meldero.Engine.Spreadsheet.Formula;

/// <summary>
/// The <see cref="IEvalContext"/> binding for spreadsheet formulas. Resolution works as
/// follows:
/// <list type="bullet">
/// <item>Cell names in column-letter notation resolve from the <see cref="ICellGrid"/>.</item>
/// <item>Range references resolve through <see cref="CellRange.Resolve(ICellGrid)"/>.</item>
/// <item>Cross-sheet references resolve through the <see cref="ISheetResolver"/>.</item>
/// <item>Any other name falls back to the alpha bindings, so their functions, units and
/// variables stay reachable.</item>
/// </list>
/// <para>
/// As an <see cref="IErrorTransparentResolver"/>, a plain cell name whose grid holds a
/// committed error resolves as a failure carrying that error. It does not resolve to the
/// cell's value.
/// </para>
/// </summary>
public sealed class SheetEvalContext : IEvalContext, IErrorTransparentResolver
{
    private readonly ICellGrid _grid;
    private readonly IEvalContext _alpha;
    private readonly ISheetResolver? _sheets;

    public SheetEvalContext(ICellGrid grid, IEvalContext alphaBindings, ISheetResolver? sheets = null)
    {
        _grid = grid ?? throw new ArgumentNullException(nameof(grid));
        _alpha = alphaBindings ?? throw new ArgumentNullException(nameof(alphaBindings));
        _sheets = sheets;
    }

    public IFunctionRegistry Functions => _alpha.Functions;

    public IUnitRegistry Units => _alpha.Units;

    /// <summary>
    /// Resolves a name. The order is:
    /// <list type="number">
    /// <item>a qualified cross-sheet reference (<c>Sheet2!A1</c>), through the
    /// <see cref="ISheetResolver"/> only;</item>
    /// <item>a <see cref="CellRange"/> or <see cref="CellAddress"/>, from the grid;</item>
    /// <item>otherwise the alpha bindings.</item>
    /// </list>
    /// A qualified reference to an unknown sheet resolves to <c>null</c>.
    /// </summary>
    public Value? ResolveVariable(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        // Cross-sheet <Sheet>!<cell> references resolve through the resolver only.
        // They never fall back to the alpha bindings.
        if (QualifiedRef.TrySplit(name, out var sheetName, out var cellPart))
            return ResolveCrossSheet(sheetName, cellPart);

        // A range is tried before a single address. A name that parses as either one never reaches
        // the alpha bindings, so a binding named like "A1" is shadowed by the cell.
        if (CellRange.TryParse(name, out var range, out _))
            return range.Resolve(_grid);

        if (CellAddress.TryParse(name, out var address, out _))
            return _grid.GetCellValue(address);

        return _alpha.ResolveVariable(name);
    }

    private Value? ResolveCrossSheet(string sheetName, string cellPart)
    {
        // With no resolver, every cross-sheet reference resolves to null.
        var otherGrid = _sheets?.ResolveSheet(sheetName);
        if (otherGrid is null)
            return null;

        if (CellRange.TryParse(cellPart, out var range, out _))
            return range.Resolve(otherGrid);

        if (CellAddress.TryParse(cellPart, out var address, out _))
            return otherGrid.GetCellValue(address);

        // A cell part that is neither a range nor an address also yields null, not an alpha
        // lookup.
        return null;
    }

    /// <summary>
    /// Implements <see cref="IErrorTransparentResolver"/>. If the name is a plain cell address
    /// and the grid is an <see cref="ICellErrorGrid"/> with an error on that cell, the error is
    /// returned as a failure. Every other name resolves through <see cref="ResolveVariable"/>,
    /// and an unresolved name becomes a missing value.
    /// </summary>
    public EngineResult<Value> ResolveOutcome(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        // Cross-sheet or bare range names skip the cell-error check.
        if (QualifiedRef.TrySplit(name, out _, out _) ||
            CellRange.TryParse(name, out _, out _))
        {
            // An error on another sheet or inside a range is therefore not turned into a failure
            // here. A null becomes Missing.
            var ok = ResolveVariable(name);
            return EngineResult<Value>.Ok(ok ?? Value.Missing());
        }

        // A grid that is not an ICellErrorGrid, or a cell with no error, falls through to the
        // plain value.
        if (CellAddress.TryParse(name, out var address, out _) &&
            _grid is ICellErrorGrid errors &&
            errors.GetCellError(address) is { } error)
        {
            return EngineResult<Value>.Fail(EngineErrorMapper.ToEngineError(error));
        }

        // An unresolved name is a success carrying Missing, not a failure.
        var value = ResolveVariable(name);
        return EngineResult<Value>.Ok(value ?? Value.Missing());
    }
}
