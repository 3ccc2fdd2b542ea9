using Meldero.Engine.Leibniz.Units;

namespace Meldero.Desktop.Input;

/// <summary>One unit as the unit pickers show it: its name and symbol, over its catalogue entry.</summary>
public sealed class UnitModel
{
    public UnitModel(UnitCatalogEntry entry)
    {
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
    }

    public UnitCatalogEntry Entry { get; }
    public string DisplayName => Entry.Symbol;
    public string Symbol => Entry.Symbol;
}
