using CommunityToolkit.Mvvm.ComponentModel;

namespace Meldero.Desktop.ViewModels.Settings;

/// <summary>One row of the Settings sidebar: pane, label, and nav group.</summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed class SettingsNavItem(SettingsPane pane, string label, string group)
{
    /// <summary>The pane this nav item selects.</summary>
    public SettingsPane Pane { get; } = pane;

    /// <summary>Sidebar label.</summary>
    public string Label { get; } = label;

    /// <summary>Nav group header.</summary>
    public string Group { get; } = group;
}
