using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Meldero.Desktop.ViewModels.Engineer;

/// <summary>
/// A single parameter chip shown in a CAS cell's filter row.
/// Each chip represents a (key, value) pair defined on the cell's [param ...]
/// block or, if the cell has no block, a synthetic *defaultParams* entry from
/// source-scan detection.
/// </summary>
[Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed class CasParameterChipViewModel
{
    /// <summary>
    /// Every property is get-only and set only here, so a changed value or validity needs a new
    /// chip rather than an update. No argument is checked, so null or empty values pass through as
    /// given.
    /// </summary>
    public CasParameterChipViewModel(CasCellViewModel cell, string key, CasParameterKind kind,
                                      string displayValue, bool isSet, bool isInvalid)
    {
        Cell = cell;
        Key = key;
        Kind = kind;
        DisplayValue = displayValue;
        IsSet = isSet;
        IsInvalid = isInvalid;
    }

    /// <summary>
    /// The cell whose parameter this chip shows.
    /// </summary>
    public CasCellViewModel Cell { get; }

    /// <summary>Parameter key as it appears in the source (case-preserved).</summary>
    public string Key { get; }

    public CasParameterKind Kind { get; }

    /// <summary>Display string shown on the chip — already formatted for the kind.</summary>
    public string DisplayValue { get; }

    /// <summary>True for declared params; false for source-scan-only synthetic entries.</summary>
    public bool IsSet { get; }

    /// <summary>True for invalid number/text values — render with red border.</summary>
    public bool IsInvalid { get; }
}
