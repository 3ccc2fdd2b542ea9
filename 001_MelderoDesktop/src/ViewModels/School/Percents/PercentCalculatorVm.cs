/*
 * A bindable view model for one numeric input in a percent calculator, along with small records
 * for variables, working rows and grouped explanation rows. The field stores only its raw Text.
 * Value, HasValue and Display are all worked out from that Text each time they are read, through
 * the shared TryParse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Meldero.Engine.Leibniz;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Meldero.Desktop.ViewModels.School.Percents;

public sealed record PercentVariable(string Name, string Value, int HueIndex = -1);

public sealed record PercentWorkingRow(string Label, string Value);

public sealed record PercentSayGroup(string Head, IReadOnlyList<Meldero.Engine.Leibniz.PercentSay> Rows);

[Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed partial class PercentValueVm : ObservableObject
{
    public PercentValueVm(int index, string? label = null, bool isPercentField = false)
    {
        Index = index;
        // Without a label, index 0 becomes "A" and index 1 becomes "B".
        Label = label ?? ((char)('A' + index)).ToString();
        IsPercentField = isPercentField;
    }

    public int Index { get; }

    public string Label { get; }

    public bool IsPercentField { get; }

    public decimal Value
    {
        get
        {
            // Blank or unparseable text reads as zero, so only HasValue tells an empty field from
            // a typed 0.
            return TryParse(Text, out decimal v) ? v : decimal.Zero;
        }
    }

    public bool HasValue
    {
        get
        {
            return !string.IsNullOrWhiteSpace(Text) && TryParse(Text, out _);
        }
    }

    public string Display
    {
        get
        {
            // A ghost field shows a dash even when Text holds digits.
            return IsGhost || string.IsNullOrWhiteSpace(Text) ? "—" : Text;
        }
    }

    public static bool TryParse(string? text, out decimal value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // The Unicode minus sign is mapped to ASCII hyphen, and the invariant culture makes "1.5"
        // parse on any locale.
        string trimmed = text.Trim().Replace('−', '-');
        if (!decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
            return false;
        // Out-of-range input fails and resets value to zero, so it counts as blank.
        if (Math.Abs(value) > MaxMagnitude)
        {
            value = 0;
            return false;
        }

        return true;
    }

    [ObservableProperty] private bool _isError;

    [ObservableProperty] private bool _isGhost;

    [ObservableProperty] private bool _isFocused;

    [ObservableProperty] private string _text = string.Empty;

    [ObservableProperty] private string _share = string.Empty;

    partial void OnTextChanged(string value)
    {
        // Display depends on Text and IsGhost, so both change handlers raise its notification.
        OnPropertyChanged(nameof(Display));
    }

    partial void OnIsGhostChanged(bool value)
    {
        OnPropertyChanged(nameof(Display));
    }

    private const decimal MaxMagnitude = 1000000000000000000000000m;
}
