using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Input;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Units;

namespace Meldero.Desktop.ViewModels.Engineer;

/// <summary>One category chip of the Units surface.</summary>
public sealed partial class UnitCategoryChip : ObservableObject
{
    public UnitCategoryChip(UnitCategory category)
    {
        Category = category;
    }

    public UnitCategory Category { get; }
    public string Name => Category.Name;

    [ObservableProperty]
    private bool _isActive;
}

/// <summary>The typed value in one other unit of the category.</summary>
public sealed record CommonUnitEntry(string Value, string Unit);

/// <summary>
/// The Units surface: a category, a value in one unit, its conversion to another through the
/// engine's unit registry, and the same value in every other unit of the category. Scales convert
/// by <see cref="Unit.ConversionFactorTo"/>; temperatures also carry their catalogue offset.
/// </summary>
public sealed partial class EngineerUnitsViewModel : ObservableObject
{
    private readonly IUnitRegistry _units;
    private bool _loading;

    public EngineerUnitsViewModel(IUnitRegistry units)
    {
        _units = units ?? throw new ArgumentNullException(nameof(units));
        Categories = new ObservableCollection<UnitCategoryChip>(
            UnitRegistry.Categories.Where(c => c.Tokens.Count > 1).Select(c => new UnitCategoryChip(c)));
        SelectCategory(Categories.FirstOrDefault());
    }

    public ObservableCollection<UnitCategoryChip> Categories { get; }

    public ObservableCollection<UnitModel> FromUnits { get; } = new();
    public ObservableCollection<UnitModel> ToUnits { get; } = new();
    public ObservableCollection<CommonUnitEntry> CommonUnits { get; } = new();

    [ObservableProperty]
    private string _fromText = "1";

    [ObservableProperty]
    private UnitModel? _fromUnit;

    [ObservableProperty]
    private UnitModel? _toUnit;

    [ObservableProperty]
    private string _toText = string.Empty;

    [ObservableProperty]
    private string _commonHeader = string.Empty;

    partial void OnFromTextChanged(string value) => Convert();
    partial void OnFromUnitChanged(UnitModel? value) => Convert();
    partial void OnToUnitChanged(UnitModel? value) => Convert();

    [RelayCommand]
    private void SelectCategory(UnitCategoryChip? chip)
    {
        if (chip is null)
            return;
        foreach (var c in Categories)
            c.IsActive = c == chip;
        _loading = true;
        FromUnits.Clear();
        ToUnits.Clear();
        foreach (var token in Tokens(chip.Category))
        {
            FromUnits.Add(new UnitModel(token));
            ToUnits.Add(new UnitModel(token));
        }
        // From the first unit to the base unit (or the next one where the first is the base).
        FromUnit = FromUnits[0];
        ToUnit = ToUnits.FirstOrDefault(u => u.Entry.IsBase && u != ToUnits[0]) ?? ToUnits[Math.Min(1, ToUnits.Count - 1)];
        _loading = false;
        Convert();
    }

    /// <summary>
    /// The category's catalogue tokens, and the kilo and milli forms of its base unit where the
    /// registry reads them (km, mm, ms...); a category with offsets (temperature) keeps its tokens.
    /// </summary>
    private IEnumerable<UnitCatalogEntry> Tokens(UnitCategory category)
    {
        var tokens = category.Tokens.ToList();
        var baseToken = tokens.FirstOrDefault(t => t.IsBase);
        if (baseToken is null || tokens.Any(t => t.AffineOffset is not null))
            return tokens;
        foreach (var prefix in new[] { "k", "m" })
        {
            var symbol = prefix + baseToken.Symbol;
            if (tokens.Any(t => t.Symbol == symbol))
                continue;
            try
            {
                var unit = _units.Resolve(symbol);
                if (unit.HasSameDimensionAs(_units.Resolve(baseToken.Symbol)))
                    tokens.Insert(tokens.IndexOf(baseToken) + (prefix == "k" ? 1 : 2),
                        baseToken with { Symbol = symbol, Factor = unit.ConversionFactorTo(_units.Resolve(baseToken.Symbol)), IsBase = false, Domain = UnitDomain.Derived });
            }
            catch (EngineException)
            {
            }
        }
        return tokens;
    }

    [RelayCommand]
    private void Swap()
    {
        _loading = true;
        (FromUnit, ToUnit) = (FromUnits.FirstOrDefault(u => u.Symbol == ToUnit?.Symbol), ToUnits.FirstOrDefault(u => u.Symbol == FromUnit?.Symbol));
        _loading = false;
        Convert();
    }

    /// <summary>The value in <paramref name="to"/>: its scale through the registry, its offset from the catalogue.</summary>
    public decimal Convert(decimal value, UnitModel from, UnitModel to)
    {
        if (from.Entry.AffineOffset is null && to.Entry.AffineOffset is null)
            return value * _units.Resolve(from.Symbol).ConversionFactorTo(_units.Resolve(to.Symbol));
        var inBase = value * from.Entry.Factor + (from.Entry.AffineOffset ?? 0m);
        return (inBase - (to.Entry.AffineOffset ?? 0m)) / to.Entry.Factor;
    }

    private void Convert()
    {
        if (_loading || FromUnit is null || ToUnit is null)
            return;
        CommonUnits.Clear();
        if (!EngineerValues.TryParse(FromText, out var value))
        {
            ToText = string.Empty;
            CommonHeader = string.Empty;
            return;
        }
        try
        {
            ToText = EngineerValues.Number(Convert(value, FromUnit, ToUnit));
            CommonHeader = $"{EngineerValues.Number(value)} {FromUnit.Symbol} =";
            foreach (var unit in FromUnits.Where(u => u.Symbol != FromUnit.Symbol))
                CommonUnits.Add(new CommonUnitEntry(EngineerValues.Number(Convert(value, FromUnit, unit)), unit.Symbol));
        }
        catch (Exception e) when (e is EngineException or OverflowException)
        {
            ToText = e.Message;
        }
    }
}
