using System.Globalization;
using Meldero.Desktop.Resources;

namespace Meldero.Desktop.ViewModels.Settings;

// The app-level switcher SettingsWindowViewModel calls for its own live Apply
// (accent, theme, language, button shape). Declared here rather than imported
// from the app namespace so the settings surface stays testable in isolation.
public interface ILiveAppearanceSwitch
{
    void SwapAccent(int accentIndex);
    void SetTheme(string theme);
    /// <summary>
    /// This is the only member that returns a value, and its bool is the caller's only signal from
    /// a language switch.
    /// </summary>
    bool SetLanguage(CultureInfo culture);
    void SetButtonShape(ButtonShape shape);
}
