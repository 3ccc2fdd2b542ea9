/*
 * Holds the editable state of one tape profile, filled from an existing profile or from defaults,
 * and turns it back into a profile on request. Target currencies are kept as row objects whose
 * manual rate is edited as text. BuildProfile reads every row and converts that text back to a
 * decimal. Save raises Saved with the built profile and Cancel raises Cancelled, so persisting is
 * left to whoever listens. The id and last-used note of an edited profile are carried through
 * unchanged, so the saved result replaces the stored one instead of looking new.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Meldero.Desktop.Connectors;
using Meldero.Desktop.Settings;
using Meldero.Build;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Meldero.Desktop.ViewModels.Tape;

/// <summary>Editor surface for a single <see cref="TapeProfile"/> (new or existing).</summary>
[ReactorObfuscation(Exclude = true)]
public sealed partial class TapeProfileEditorViewModel : ObservableObject
{
    /// <summary>
    /// Null for a new profile, so BuildProfile writes an empty Id, which the manager's SaveProfile
    /// treats as an addition.
    /// </summary>
    private readonly string? _editingId;
    private readonly string? _lastUsedNote;

    [ObservableProperty] private string _title = "New profile";
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _baseCurrencyCode = "EUR";
    [ObservableProperty] private int _decimals = 2;
    [ObservableProperty] private bool _showSymbol = true;
    [ObservableProperty] private bool _rateSourceManual;

    /// <summary>
    /// Choices offered in the UI; a stored value outside this list is kept as it is, and only
    /// negative values are replaced.
    /// </summary>
    public IReadOnlyList<int> DecimalOptions { get; } = [0, 2, 3, 4, 6];

    public TapeProfileEditorViewModel(TapeProfile? existing)
    {
        Currencies = CurrencyCatalog.All;
        Targets = new ObservableCollection<TapeTargetEditorRow>();

        if (existing is null)
        {
            Title = "New profile";
            Name = string.Empty;
            BaseCurrencyCode = "EUR";
            Decimals = 2;
            ShowSymbol = true;
            RateSourceManual = false;
            _editingId = null;
            _lastUsedNote = null;
        }
        else
        {
            Title = "Edit tape profile";
            Name = existing.Name;
            BaseCurrencyCode = string.IsNullOrEmpty(existing.BaseCurrency) ? "EUR" : existing.BaseCurrency;
            // Negative stored decimals fall back to 2.
            Decimals = existing.Decimals >= 0 ? existing.Decimals : 2;
            ShowSymbol = existing.ShowSymbol;
            // The single manual toggle is on if any stored target is manual; for example, targets
            // Global and Manual give true.
            RateSourceManual = existing.Targets.Any(t => t.RateSource == TapeRateSource.Manual);
            _editingId = existing.Id;
            _lastUsedNote = existing.LastUsedNote;

            foreach (var t in existing.Targets)
            {
                // Each row keeps its own rate source and rate, so a profile that mixes sources is
                // rebuilt row by row.
                Targets.Add(new TapeTargetEditorRow(t.Currency, t.RateSource, t.ManualRate));
            }
        }
    }

    public IReadOnlyList<CurrencyInfo> Currencies { get; }

    public ObservableCollection<TapeTargetEditorRow> Targets { get; }

    /// <summary>
    /// BaseSymbol is computed and has no change notification of its own, so raising it here keeps
    /// the shown symbol in step with the code.
    /// </summary>
    partial void OnBaseCurrencyCodeChanged(string value)
    {
        OnPropertyChanged(nameof(BaseSymbol));
    }

    public string BaseSymbol => CurrencyCatalog.SymbolFor(BaseCurrencyCode);

    public string RateSourceSubText =>
        "Updated " + DateTime.Now.ToString("d MMM yyyy, HH:mm", CultureInfo.InvariantCulture) + " · stub provider";

    public TapeTargetEditorRow AddTarget(string currency)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(currency);
        // New rows take their source from the current toggle and start with empty rate text;
        // changing the toggle later does not touch existing rows.
        var row = new TapeTargetEditorRow(currency, RateSourceManual ? TapeRateSource.Manual : TapeRateSource.Global,
            manualRate: null);
        Targets.Add(row);
        return row;
    }

    public void RemoveTarget(TapeTargetEditorRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Removing a row that is not in the list changes nothing.
        Targets.Remove(row);
    }

    public event EventHandler<TapeProfile>? Saved;

    public event EventHandler? Cancelled;

    [RelayCommand]
    private void Save()
    {
        var profile = BuildProfile();
        // With no handler attached, the built profile is simply dropped.
        Saved?.Invoke(this, profile);
    }

    [RelayCommand]
    private void Cancel()
    {
        Cancelled?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Normalises the values again because the properties may have changed after construction: a
    /// blank name becomes "Untitled profile", negative decimals become 2, non-manual rows drop any
    /// rate, and a manual row with unreadable text saves 0.
    /// </summary>
    public TapeProfile BuildProfile()
    {
        return new TapeProfile
        {
            Id = _editingId ?? string.Empty,
            Name = string.IsNullOrWhiteSpace(Name) ? "Untitled profile" : Name.Trim(),
            BaseCurrency = BaseCurrencyCode,
            ShowSymbol = ShowSymbol,
            Decimals = Decimals >= 0 ? Decimals : 2,
            LastUsedNote = _lastUsedNote,
            Targets = Targets.Select(t => new TapeConversionTarget
            {
                Currency = t.CurrencyCode,
                RateSource = t.IsManual ? TapeRateSource.Manual : TapeRateSource.Global,
                ManualRate = t.IsManual ? t.ParseManualRate() : null,
            }).ToList(),
        };
    }
}

/// <summary>Row in the editor's target-currencies section.</summary>
[ReactorObfuscation(Exclude = true)]
public sealed partial class TapeTargetEditorRow : ObservableObject
{
    [ObservableProperty] private bool _isManual;
    [ObservableProperty] private string _manualRateText = string.Empty;

    public TapeTargetEditorRow(string currencyCode, TapeRateSource source, decimal? manualRate)
    {
        CurrencyCode = currencyCode;
        Symbol = CurrencyCatalog.SymbolFor(currencyCode);
        DisplayName = CurrencyCatalog.NameFor(currencyCode) + " (" + currencyCode + ")";
        IsManual = source == TapeRateSource.Manual;
        // Invariant format so ParseManualRate reads it back: 2 shows "2.0", 1.5 shows "1.5",
        // 0.123456 shows "0.123456".
        ManualRateText = manualRate?.ToString("0.0###########################", CultureInfo.InvariantCulture) ?? string.Empty;
    }

    public string CurrencyCode { get; }
    public string Symbol { get; }
    public string DisplayName { get; }

    /// <summary>
    /// Reads invariant text with signs, whitespace and thousands separators, so "1,234.5" gives
    /// 1234.5; empty or unreadable text gives 0 instead of throwing.
    /// </summary>
    public decimal ParseManualRate()
    {
        return decimal.TryParse(ManualRateText, NumberStyles.Number, CultureInfo.InvariantCulture, out var r) ? r : 0m;
    }
}
