namespace Meldero.Desktop.ViewModels.School.Spreadsheet;

using Meldero.Build;

/// <summary>
/// One worksheet tab — active/renaming state and the dependency dot.
/// </summary>
[ReactorObfuscation(Exclude = true)]
public sealed class SheetTabViewModel
{
    /// <summary>Creates a tab row; <paramref name="dot"/> marks a precedent or dependent sheet.</summary>
    public SheetTabViewModel(string name, bool isActive, bool isRenaming, SheetTabDot dot)
    {
        Name = name;
        IsActive = isActive;
        IsRenaming = isRenaming;
        Dot = dot;
        // The flags are derived once from dot so the view can bind plain booleans. A value other
        // than None, Accent or Secondary sets HasDot with neither tone flag.
        HasDot = dot != SheetTabDot.None;
        IsAccentDot = dot == SheetTabDot.Accent;
        IsSecondaryDot = dot == SheetTabDot.Secondary;
    }

    public string Name { get; }

    public bool IsActive { get; }

    public bool IsRenaming { get; }

    /// <summary>Whether the dot is drawn at all.</summary>
    public bool HasDot { get; }

    public SheetTabDot Dot { get; }

    public bool IsAccentDot { get; }

    public bool IsSecondaryDot { get; }
}

/// <summary>
/// One wired relationship in the dependency overlay — the precedent/dependent
/// swatch and the sheet name it connects.
/// </summary>
public sealed class SheetDependencyLegendRow
{
    /// <summary>Creates a legend row.</summary>
    public SheetDependencyLegendRow(SheetDependencyRole role, string label, string scope)
    {
        Role = role;
        Label = label;
        Scope = scope;
    }

    /// <summary>Its role — drives the swatch tone.</summary>
    public SheetDependencyRole Role { get; }

    /// <summary>The relationship kind ("Precedent"/"Dependent").</summary>
    public string Label { get; }

    /// <summary>The connected sheet's name.</summary>
    public string Scope { get; }

    /// <summary>
    /// Each role sets at most one of these flags. A role that is neither Precedent nor Dependent
    /// leaves both false.
    /// </summary>
    public bool IsPrecedent => Role == SheetDependencyRole.Precedent;

    public bool IsDependent => Role == SheetDependencyRole.Dependent;
}
