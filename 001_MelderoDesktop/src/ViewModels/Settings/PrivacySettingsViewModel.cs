using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.Settings;

namespace Meldero.Desktop.ViewModels.Settings;

/// <summary>The Privacy and Accessibility pane: the Linux secret backend, math vocalisation and
/// key tooltips, each saved at once.</summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class PrivacySettingsViewModel : ObservableObject
{
    private readonly ISettingsStore _store;

    public PrivacySettingsViewModel(ISettingsStore store)
    {
        _store = store;
        _mathVocalisation = store.Settings.MathVocalisation;
        _tooltipDisplay = store.Settings.TooltipDisplay;
        _tooltipVerbosity = store.Settings.TooltipVerbosity;
    }

    public bool IsLinux => OperatingSystem.IsLinux();

    /// <summary>The backend the secrets are kept in, by name.</summary>
    public string LinuxSecretBackend => Loc.Get("settings.privacy.secretBackend." + _store.Settings.SecretBackend);

    [ObservableProperty]
    private string? _secretMigrationStatus;

    /// <summary>The secret store reads the Secret Service only (no other backend is written): the status
    /// line says so rather than naming a backend that nothing reads.</summary>
    [RelayCommand]
    private void SwitchSecretBackend()
        => SecretMigrationStatus = Loc.Get("settings.privacy.secretBackend.only", LinuxSecretBackend);

    [ObservableProperty]
    private string _mathVocalisation;

    [ObservableProperty]
    private string _tooltipDisplay;

    [ObservableProperty]
    private string _tooltipVerbosity;

    [RelayCommand]
    private void ApplyMathVocalisation(string value)
    {
        MathVocalisation = _store.Settings.MathVocalisation = value;
        _store.Save();
    }

    [RelayCommand]
    private void ApplyTooltipDisplay(string value)
    {
        TooltipDisplay = _store.Settings.TooltipDisplay = value;
        _store.Save();
    }

    [RelayCommand]
    private void ApplyTooltipVerbosity(string value)
    {
        TooltipVerbosity = _store.Settings.TooltipVerbosity = value;
        _store.Save();
    }
}
