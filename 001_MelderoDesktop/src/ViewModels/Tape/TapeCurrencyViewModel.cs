/*
 * Holds the currency-conversion state shown with the Number Tape: a base currency, display
 * options, and target rows that convert the tape's grand total at a rate. A stored profile or the
 * built-in Ad-hoc setup fills these settings. ApplyProfile and ApplyAdHoc rebuild the rows, and
 * RebuildProfileMenu regenerates the menu entries and flags the active one. RefreshRatesAsync gets
 * each rate from a typed manual value or from the optional rate service. Applied rates are cached
 * per row so SetGrandTotal can recompute converted amounts without fetching again. Two
 * dictionaries keyed by row object hold per-row side data alongside Targets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Meldero.Build;
using CommunityToolkit.Mvvm.ComponentModel;
using Meldero.Desktop.Connectors;
using Meldero.Desktop.Settings;
using Meldero.Engine.Connectors.Currency;

namespace Meldero.Desktop.ViewModels.Tape;

[ReactorObfuscation(Exclude = true)]
public sealed partial class TapeConversionRowViewModel : ObservableObject
{
    /// <summary>
    /// Set from the rate service's stale-cache flag, always false for manual rates, and cleared
    /// when a fetch fails.
    /// </summary>
    [ObservableProperty] private bool _isStale;
    [ObservableProperty] private string _symbol = string.Empty;
    [ObservableProperty] private string _currencyName = string.Empty;
    /// <summary>
    /// The exact dash "—" means no rate yet; ConvertedHeaderText leaves out rows whose text equals
    /// it.
    /// </summary>
    [ObservableProperty] private string _rateText = string.Empty;
    [ObservableProperty] private string _convertedText = string.Empty;

    public TapeConversionRowViewModel(string currencyCode)
    {
        CurrencyCode = currencyCode;
    }

    /// <summary>
    /// Fixed at construction and used as the target code when RefreshRatesAsync requests a rate.
    /// </summary>
    public string CurrencyCode { get; }
}

/// <summary>
/// Universal currency profile for the Number Tape. Multi-currency = profiles.
/// </summary>
[ReactorObfuscation(Exclude = true)]
public sealed partial class TapeCurrencyViewModel : ObservableObject
{
    /// <summary>
    /// Both dependencies are optional: without a rate service, Auto rows stay at dashes, and
    /// without a store, the menu holds only the Ad-hoc entry.
    /// </summary>
    private readonly CurrencyRateService? _rateService;
    private readonly ITapeProfilesStore? _profilesStore;
    /// <summary>
    /// Last value passed to SetGrandTotal; it starts at 0, so converted amounts read as zero until
    /// a total arrives.
    /// </summary>
    private decimal _grandTotal;
    /// <summary>
    /// Null means the Ad-hoc setup is active; otherwise it holds the id of the applied profile,
    /// compared ordinally.
    /// </summary>
    private string? _activeProfileId;
    /// <summary>
    /// Per-target side data (Auto vs Manual source and the typed manual rate),
    /// kept parallel to <see cref="Targets"/> and keyed by row.
    /// </summary>
    private readonly Dictionary<TapeConversionRowViewModel, (TapeRateSource Source, decimal? Manual)>
        _targetSources = new();
    /// <summary>
    /// Rate last applied to each row, so SetGrandTotal can reconvert without a new fetch; a row
    /// with no entry keeps its current converted text.
    /// </summary>
    private readonly Dictionary<TapeConversionRowViewModel, decimal> _lastRates = new();

    [ObservableProperty] private string _baseCurrencyCode = "EUR";
    [ObservableProperty] private bool _showSymbol = true;
    [ObservableProperty] private int _decimals = 2;
    [ObservableProperty] private string _activeProfileName = "Ad-hoc";

    public TapeCurrencyViewModel(
        CurrencyRateService? rateService = null,
        ITapeProfilesStore? profilesStore = null)
    {
        _rateService = rateService;
        _profilesStore = profilesStore;
        Targets = [];
        ProfileMenuItems = [];

        // The default profile wins when one exists; otherwise the EUR, symbol-on, two-decimal
        // fallback is set explicitly.
        TapeProfile? defaultProfile = _profilesStore?.GetDefault();
        if (defaultProfile is not null)
            ApplyProfile(defaultProfile);
        else
        {
            BaseCurrencyCode = "EUR";
            ShowSymbol = true;
            Decimals = 2;
        }
        // Built after the profile is applied, so the active flag matches the profile just chosen.
        RebuildProfileMenu();
    }

    public ObservableCollection<TapeConversionRowViewModel> Targets { get; }

    public string BaseSymbol => CurrencyCatalog.SymbolFor(BaseCurrencyCode);

    public string BaseName => CurrencyCatalog.NameFor(BaseCurrencyCode);

    public string? CurrencyPairLabel =>
        Targets.Count > 0 ? $"{BaseSymbol} → {Targets[0].Symbol}" : null;

    public bool HasCurrencyPair => Targets.Count > 0;

    public ObservableCollection<TapeProfileMenuItem> ProfileMenuItems { get; }

    /// <summary>
    /// BaseSymbol and BaseName are computed from the code, and CurrencyPairLabel includes
    /// BaseSymbol, so their change notices must be raised here by hand.
    /// </summary>
    partial void OnBaseCurrencyCodeChanged(string value)
    {
        OnPropertyChanged(nameof(BaseSymbol));
        OnPropertyChanged(nameof(BaseName));
        OnPropertyChanged(nameof(HasCurrencyPair));
        OnPropertyChanged(nameof(CurrencyPairLabel));
    }

    private void RebuildProfileMenu()
    {
        // The Ad-hoc entry with a null id always comes first, followed by one entry per stored
        // profile in the store's order.
        ProfileMenuItems.Clear();
        ProfileMenuItems.Add(new TapeProfileMenuItem(
            id: null,
            tag: "—",
            name: "Ad-hoc",
            sub: "Session only",
            isActive: _activeProfileId is null));

        if (_profilesStore is null) return;

        foreach (TapeProfile profile in _profilesStore.GetAll())
        {
            ProfileMenuItems.Add(new TapeProfileMenuItem(
                id: profile.Id,
                tag: BadgeFor(profile),
                name: profile.Name,
                sub: SummaryFor(profile),
                isActive: string.Equals(profile.Id, _activeProfileId, StringComparison.Ordinal)));
        }
    }

    /// <summary>
    /// Re-apply the current profile (or the default / Ad-hoc) after the store changes elsewhere,
    /// e.g. user edited profiles in Settings.
    /// </summary>
    public void ReloadProfiles()
    {
        if (_profilesStore is null)
        {
            RebuildProfileMenu();
            return;
        }

        // The same profile is kept by id when it still exists; if it was deleted, this falls back
        // to the default profile, then to Ad-hoc.
        if (_activeProfileId is not null)
        {
            TapeProfile? fresh = _profilesStore.GetAll()
                .FirstOrDefault(p => string.Equals(p.Id, _activeProfileId, StringComparison.Ordinal));
            if (fresh is not null)
            {
                ApplyProfile(fresh);
                RebuildProfileMenu();
                return;
            }
        }

        TapeProfile? defaultProfile = _profilesStore.GetDefault();
        if (defaultProfile is not null)
            ApplyProfile(defaultProfile);
        else
            ApplyAdHoc();
        RebuildProfileMenu();
    }

    public bool SelectProfile(string? id)
    {
        // A null id selects Ad-hoc and always succeeds.
        if (id is null)
        {
            ApplyAdHoc();
            RebuildProfileMenu();
            return true;
        }

        TapeProfile? profile = _profilesStore?.GetAll()
            .FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.Ordinal));
        // Returns false, leaving the state unchanged, when there is no store or no profile with
        // that id.
        if (profile is null) return false;

        ApplyProfile(profile);
        RebuildProfileMenu();
        return true;
    }

    public void ApplyAdHoc()
    {
        _activeProfileId = null;
        ActiveProfileName = "Ad-hoc";
        BaseCurrencyCode = "EUR";
        ShowSymbol = true;
        Decimals = 2;
        // Ad-hoc starts with no targets, so HasConversions becomes false.
        Targets.Clear();
        NotifyTargetsChanged();
    }

    public void ApplyProfile(TapeProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        _activeProfileId = profile.Id;
        ActiveProfileName = profile.Name;
        ShowSymbol = profile.ShowSymbol;
        // A negative stored value becomes 2; 0 is whole-number display.
        Decimals = profile.Decimals >= 0 ? profile.Decimals : 2;
        // An empty or null base currency falls back to EUR.
        BaseCurrencyCode = string.IsNullOrEmpty(profile.BaseCurrency) ? "EUR" : profile.BaseCurrency;

        Targets.Clear();
        foreach (TapeConversionTarget target in profile.Targets)
            Targets.Add(BuildTargetRow(target.Currency, target.RateSource, target.ManualRate));

        // Raised after the rows are rebuilt, because the base-currency notice above fired while
        // the old first target was still in place.
        NotifyTargetsChanged();
    }

    private TapeConversionRowViewModel BuildTargetRow(
        string currency, TapeRateSource source, decimal? manual)
    {
        // A new row shows dashes until ApplyRate gives it a rate, and its rate source is recorded
        // for RefreshRatesAsync.
        var row = new TapeConversionRowViewModel(currency)
        {
            Symbol = CurrencyCatalog.SymbolFor(currency),
            CurrencyName = CurrencyCatalog.NameFor(currency),
            RateText = "—",
            ConvertedText = "—"
        };
        _targetSources[row] = (source, manual);
        return row;
    }

    public TapeConversionRowViewModel AddTarget(
        string currency,
        TapeRateSource source = TapeRateSource.Auto,
        decimal? manualRate = null)
    {
        // Only blank codes are rejected; calling again with the same currency adds another row.
        ArgumentException.ThrowIfNullOrWhiteSpace(currency);
        TapeConversionRowViewModel row = BuildTargetRow(currency, source, manualRate);
        Targets.Add(row);
        NotifyTargetsChanged();
        return row;
    }

    public void RemoveTarget(TapeConversionRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Side data is dropped and notices are raised only when the row really was in Targets.
        if (Targets.Remove(row))
        {
            _targetSources.Remove(row);
            NotifyTargetsChanged();
        }
    }

    private void NotifyTargetsChanged()
    {
        // These properties are computed from Targets, so every change to the collection must raise
        // them.
        OnPropertyChanged(nameof(HasCurrencyPair));
        OnPropertyChanged(nameof(CurrencyPairLabel));
        OnPropertyChanged(nameof(HasConversions));
        OnPropertyChanged(nameof(ConvertedHeaderText));
    }

    public bool HasConversions => Targets.Count > 0;

    /// <summary>
    /// For example, a total of 100 with a cached rate of 1.0850, two decimals and a "$" symbol
    /// gives "$108.50".
    /// </summary>
    public void SetGrandTotal(decimal grandTotal)
    {
        _grandTotal = grandTotal;
        RecomputeConvertedValues();
    }

    private void RecomputeConvertedValues()
    {
        foreach (TapeConversionRowViewModel row in Targets)
        {
            if (_lastRates.TryGetValue(row, out decimal rate))
                row.ConvertedText = FormatMoney(row.Symbol, _grandTotal * rate);
        }
    }

    public async Task RefreshRatesAsync()
    {
        // Iterates over a snapshot, because each await lets other code change Targets before the
        // loop resumes.
        foreach (TapeConversionRowViewModel row in Targets.ToArray())
        {
            if (!_targetSources.TryGetValue(row, out var source)) continue;

            if (source.Source == TapeRateSource.Manual)
            {
                // A Manual row with no typed rate converts at 0 instead of being skipped.
                decimal rate = source.Manual ?? 0m;
                ApplyRate(row, rate, stale: false);
                continue;
            }

            if (_rateService is null)
            {
                row.RateText = "—";
                row.ConvertedText = "—";
                continue;
            }

            try
            {
                CachedRate cached = await _rateService
                    .GetRateAsync(BaseCurrencyCode, row.CurrencyCode)
                    .ConfigureAwait(true);
                ApplyRate(row, cached.Rate, cached.StaleCache);
            }
            catch (Exception)
            {
                // Any failure resets the row and drops its cached rate, so a later SetGrandTotal
                // won't reuse an old rate.
                row.RateText = "—";
                row.ConvertedText = "—";
                row.IsStale = false;
                _lastRates.Remove(row);
            }
        }
        OnPropertyChanged(nameof(ConvertedHeaderText));
    }

    private void ApplyRate(TapeConversionRowViewModel row, decimal rate, bool stale)
    {
        _lastRates[row] = rate;
        // Always four decimal places in invariant format, for example 1.085 becomes "1.0850".
        row.RateText = rate.ToString("0.0000", CultureInfo.InvariantCulture);
        row.IsStale = stale;
        row.ConvertedText = FormatMoney(row.Symbol, _grandTotal * rate);
        OnPropertyChanged(nameof(ConvertedHeaderText));
    }

    public string? ConvertedHeaderText
    {
        get
        {
            // Joins the rate texts of all rated rows, for example "CONVERTED · ECB 1.0850 /
            // 0.8600", and returns null when none are rated.
            string[] rates = Targets
                .Where(t => t.RateText != "—")
                .Select(t => t.RateText)
                .ToArray();
            return rates.Length > 0
                ? $"CONVERTED · ECB {string.Join(" / ", rates)}"
                : null;
        }
    }

    private string FormatMoney(string symbol, decimal amount)
    {
        // Clamped because Decimals can be set below zero directly; with 2 places and invariant
        // culture, 1234.5 formats as "1,234.50".
        int places = Math.Max(0, Decimals);
        string number = amount.ToString(
            "N" + places.ToString(CultureInfo.InvariantCulture),
            CultureInfo.InvariantCulture);
        return symbol + number;
    }

    /// <summary>Menu badge: base symbol followed by the first target's symbol.</summary>
    public static string BadgeFor(TapeProfile profile)
    {
        // Concatenates the base symbol and the first target's symbol, and returns only the base
        // symbol when there are no targets.
        ArgumentNullException.ThrowIfNull(profile);
        string baseSym = CurrencyCatalog.SymbolFor(profile.BaseCurrency);
        if (profile.Targets.Count == 0)
            return baseSym;
        string targetSym = CurrencyCatalog.SymbolFor(profile.Targets[0].Currency);
        return baseSym + targetSym;
    }

    public static string SummaryFor(TapeProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // For example, base EUR with targets USD and GBP gives "EUR → USD, GBP", and a non-empty
        // note is appended after " · ".
        string head = profile.Targets.Count == 0
            ? $"{profile.BaseCurrency} only"
            : $"{profile.BaseCurrency} → " +
              string.Join(", ", profile.Targets.Select(t => t.Currency));
        return string.IsNullOrEmpty(profile.LastUsedNote)
            ? head
            : head + " · " + profile.LastUsedNote;
    }
}

/// <summary>Immutable row for the title-bar profile menu.</summary>
[ReactorObfuscation(Exclude = true)]
public sealed class TapeProfileMenuItem
{
    public TapeProfileMenuItem(string? id, string tag, string name, string sub, bool isActive)
    {
        Id = id;
        Tag = tag;
        Name = name;
        Sub = sub;
        IsActive = isActive;
    }

    /// <summary>Null = the built-in Ad-hoc profile (no store entry).</summary>
    public string? Id { get; }
    public string Tag { get; }
    public string Name { get; }
    public string Sub { get; }
    /// <summary>
    /// Captured when the menu is built, so it only reflects a profile change once
    /// RebuildProfileMenu runs again.
    /// </summary>
    public bool IsActive { get; }
}
