namespace Meldero.Desktop.ViewModels.School.Spreadsheet;

using Meldero.Build;
using CommunityToolkit.Mvvm.ComponentModel;
using Meldero.Desktop.Settings;
using Meldero.Desktop.Spreadsheet;

/// <summary>
/// One working step: the operation and its result.
/// </summary>
[ReactorObfuscation(Exclude = true)]
public sealed class SheetWorkingRow
{
    /// <summary>
    /// Both strings are stored exactly as given, with no null check, so callers pass text that is
    /// already formatted for display.
    /// </summary>
    public SheetWorkingRow(string op, string value)
    {
        Op = op;
        Value = value;
    }

    public string Op { get; }

    public string Value { get; }
}

/// <summary>
/// One recognised function in the formula editor's autocomplete list.
/// </summary>
[ReactorObfuscation(Exclude = true)]
public sealed partial class SheetFunctionRow : ObservableObject
{
    /// <summary>
    /// The only mutable state here. It raises change notifications so a bound list can move its
    /// highlight, while Name and Hint stay fixed after construction.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public SheetFunctionRow(string name, string hint)
    {
        Name = name;
        Hint = hint;
    }

    public string Name { get; }

    public string Hint { get; }
}
