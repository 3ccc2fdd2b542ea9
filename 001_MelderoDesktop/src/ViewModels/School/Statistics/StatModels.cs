namespace Meldero.Desktop.ViewModels.School.Statistics;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.Statistics;

/// <summary>
/// One screen cell: label, value text, and display flags
/// (accent colour, negative colour).
/// </summary>
public sealed record StatCell(string Label, string Value,
    bool Accent = false, bool Negative = false, bool Mathematical = false);

/// <summary>
/// Formats statistic scalars for display: integers without
/// decimal places. Also the negative colour flag.
/// </summary>
public static class StatFormat
{
    /// <summary>Formats a value for display.</summary>
    public static string Number(decimal? value)
    {
        // A missing value gives an empty cell rather than "0".
        if (!value.HasValue)
        {
            return string.Empty;
        }

        decimal d = value.Value;
        // Whole numbers under 1e15 in size get thousands separators, e.g. 1234 gives "1,234".
        // Other values round to four places, midpoints away from zero, and drop trailing zeros,
        // e.g. 2.50005 gives "2.5001" and 1.20 gives "1.2".
        string text = d == Math.Truncate(d) && Math.Abs(d) < 1e15m
            ? d.ToString("N0", CultureInfo.InvariantCulture)
            : Math.Round(d, 4, MidpointRounding.AwayFromZero)
                .ToString("0.####", CultureInfo.InvariantCulture);
        // Typographic minus.
        return text.Replace('-', '−');
    }

    /// <summary>Whether the value is below zero (negative colour).</summary>
    public static bool IsNegative(decimal? value)
    {
        // A null value counts as not negative.
        return value.HasValue && value.Value < 0m;
    }
}

/// <summary>
/// One selectable regression chip (label + the model type it
/// carries), so every consumer maps a selection to the right
/// model without re-deriving it from the label.
/// </summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class RegressionChip : LocalizedObservableObject
{
    /// <summary>
    /// The English text is kept so Label is translated anew on every read.
    /// </summary>
    private readonly string _englishLabel;

    // True when the model is chosen.
    [ObservableProperty]
    private bool _isSelected;

    // Creates a chip for a model and its English label.
    public RegressionChip(RegressionModel model, string englishLabel)
    {
        Model = model;
        _englishLabel = englishLabel;
    }

    // The underlying model family.
    public RegressionModel Model { get; }

    // The translated chip label.
    public string Label => StringTranslate.Tr(_englishLabel);
}

/// <summary>
/// One statistics-list column: an editable column with an
/// observable Cells collection and the name/sub-line properties
/// the editor renders.
/// </summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class StatColumn : LocalizedObservableObject
{
    // Key used to re-translate.
    private readonly string _englishNameTemplate;

    // Number formatted into the name template.
    private readonly int _number;

    // "RSQ=0.998" and friends
    // alongside the name.
    [ObservableProperty]
    private string _sub = string.Empty;

    // The editable column values.
    public ObservableCollection<decimal> Cells { get; } = new();

    // Init a column with a name template.
    public StatColumn(string englishNameTemplate, int number)
    {
        // The template and number are kept so Name is translated anew on every read.
        _englishNameTemplate = englishNameTemplate;
        _number = number;
    }

    // The translated column name.
    public string Name => StringTranslate.Tr(_englishNameTemplate, _number);

    /// <summary>
    /// The column values as a fresh snapshot, not cached.
    /// </summary>
    public IReadOnlyList<decimal> Data => Cells.ToList();
}
