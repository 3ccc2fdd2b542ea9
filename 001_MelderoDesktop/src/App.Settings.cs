using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Meldero.Desktop.Integration;
using Meldero.Desktop.Resources;
using Meldero.Desktop.Settings;
using Meldero.Desktop.ViewModels;
using Meldero.Desktop.ViewModels.Settings;
using Meldero.Desktop.Views.Settings;

namespace Meldero.Desktop;

/// <summary>The live appearance switch and the settings window's composition.</summary>
public partial class App : ILiveAppearanceSwitch
{
    /// <summary>The settings window's view model over the store, joined to the main window: shown
    /// modes show and hide its tabs, a number format change calls <paramref name="numberFormatChanged"/>.</summary>
    public static SettingsWindowViewModel CreateSettingsWindowViewModel(ISettingsStore store, ILiveAppearanceSwitch appearance,
        IDefaultCalculatorRegistration registration, MainWindowViewModel main, Action numberFormatChanged,
        Connectors.DesktopConnectors? connectors = null)
    {
        var settings = new SettingsViewModel(store, appearance, registration, Updater.UpdateEnvironment.PackageFormat,
            Updater.UpdateEnvironment.CapabilityFor(Updater.UpdateEnvironment.PackageFormat, store.Settings.UpdateManifestUrl));
        settings.ModesShownChanged += (_, _) => main.ShowModes(store.Settings.EnabledModes);
        settings.NumberFormatChanged += (_, _) => numberFormatChanged();
        var window = new SettingsWindowViewModel(settings, store, appearance);
        if (connectors is not null)
            window.UseConnectors(connectors);
        return window;
    }

    /// <summary>Opens the settings window over the main window (one at a time).</summary>
    /// <summary>A mode's own Settings item opens the main window's settings.</summary>
    private void OpenSettingsFromMode()
        => ((ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow?.DataContext as MainWindowViewModel)?.OpenSettings?.Invoke();

    private void OpenSettings(ISettingsStore store, MainWindowViewModel main, Window owner)
    {
        if (_settingsWindow is not null)
        {
            _settingsWindow.Activate();
            return;
        }
        _settingsWindow = new SettingsWindow
        {
            DataContext = CreateSettingsWindowViewModel(store, this, DesktopEntryCalculatorRegistration.ForThisPlatform(), main,
                () => RefreshSimpleMode(main), _connectors),
        };
        ((SettingsWindowViewModel)_settingsWindow.DataContext!).Settings.TapeProfiles = _tapeSurfaces.Profiles;
        _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        // A key set in Settings → Connectors counts for Programming+'s panel once the window closes.
        _settingsWindow.Closed += (_, _) => ((_views.GetValueOrDefault(CalculatorMode.ProgrammingPlus) as Control)?.DataContext
            as ViewModels.Programming.ProgrammingPlusViewModel)?.AiPanel.FindProviderAsync();
        _settingsWindow.Show(owner);
    }

    private SettingsWindow? _settingsWindow;

    /// <summary>Simple mode formats with the number format it was made with: make it again.</summary>
    private void RefreshSimpleMode(MainWindowViewModel main)
    {
        if (_views.Remove(CalculatorMode.Simple, out var view) && view is Control { DataContext: IDisposable old })
            old.Dispose();
        if (main.ModeTabs.ActiveMode == CalculatorMode.Simple)
            main.ModeTabs.SelectMode(CalculatorMode.Simple);
    }

    /// <summary>Puts the stored accent, button shape and language in force at start.</summary>
    private void ApplyAppearance(SettingsRoot settings)
    {
        SwapAccent(settings.Accent);
        SetButtonShape(settings.ButtonShape);
        SetLanguage(CultureInfo.GetCultureInfo(settings.Language));
    }

    public void SwapAccent(int accentIndex)
    {
        var accent = AccentPalette.Accents[AccentPalette.Clamp(accentIndex)];
        foreach (var (variant, provider) in Resources.ThemeDictionaries)
        {
            if (provider is not IResourceDictionary dictionary)
                continue;
            var color = variant == ThemeVariant.Dark ? accent.Dark : accent.Light;
            dictionary["brush.accent"] = new SolidColorBrush(color);
            dictionary["brush.accent.soft"] = new SolidColorBrush(Color.FromArgb(0x33, color.R, color.G, color.B));
        }
    }

    public void SetTheme(string theme)
        => RequestedThemeVariant = theme switch
        {
            "light" => ThemeVariant.Light,
            "dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };

    /// <summary>English is the one string table the program holds; another language is refused.</summary>
    public bool SetLanguage(CultureInfo culture)
    {
        if (culture.TwoLetterISOLanguageName != "en")
            return false;
        CultureInfo.CurrentUICulture = culture;
        return true;
    }

    public void SetButtonShape(ButtonShape shape)
    {
        var (key, memory) = shape switch
        {
            ButtonShape.Round => (28d, 24d),
            ButtonShape.Square => (3d, 3d),
            _ => (12d, 10d),
        };
        Resources["radius.key"] = new CornerRadius(key);
        Resources["radius.key.mem"] = new CornerRadius(memory);
    }
}
