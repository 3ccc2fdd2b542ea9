namespace Meldero.Desktop.ViewModels.Settings;

/// <summary>The sidebar sections, in spec order [S1].</summary>
public enum SettingsPane
{
    /// <summary>
    /// Declared in spec order, so new panes belong in that order too.
    /// </summary>
    Appearance, Language, Calculation, Spreadsheet, System,
    Connectors, TapeProfiles, Sync, Privacy, About
}
