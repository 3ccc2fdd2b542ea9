using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Connectors;
using Meldero.Desktop.Input;
using Meldero.Desktop.Settings;
using Meldero.Desktop.ViewModels;
using Meldero.Desktop.ViewModels.Tape;

namespace Meldero.Desktop.Tape;

/// <summary>
/// Opens the tape's surfaces in the main window: the docked tape's expand button opens the
/// expanded tape, its currency popover the profile manager, the manager the profile editor;
/// back closes each.
/// </summary>
public sealed class TapeSurfaces
{
    private readonly DesktopTapeSession _session;
    private readonly DisplayFormatSettings _format;
    private readonly ITapeProfilesStore _profiles;
    private readonly CurrencyRateService? _rates;
    private readonly ExpandedTapePrinter? _printer;
    private readonly Func<MainWindowViewModel?> _shell;

    public TapeSurfaces(
        DesktopTapeSession session,
        DisplayFormatSettings format,
        ITapeProfilesStore profiles,
        CurrencyRateService? rates,
        ExpandedTapePrinter? printer,
        Func<MainWindowViewModel?> shell)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _format = format ?? throw new ArgumentNullException(nameof(format));
        _profiles = profiles ?? throw new ArgumentNullException(nameof(profiles));
        _rates = rates;
        _printer = printer;
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        Chrome = new TapeVisibilityState { ExpandCommand = new RelayCommand(() => OpenExpandedTape()) };
    }

    /// <summary>The tape profiles, as the settings window shows the default one.</summary>
    public ITapeProfilesStore Profiles => _profiles;

    /// <summary>The tape chrome the modes hand to their docked tape.</summary>
    public TapeVisibilityState Chrome { get; }

    public ExpandedTapeSurfaceViewModel OpenExpandedTape()
    {
        var currency = new TapeCurrencyViewModel(_rates, _profiles);
        var surface = new ExpandedTapeSurfaceViewModel(new TapeViewModel(_session), _session, _format, null, _printer, currency);
        surface.Tape.ManageProfilesRequested += (_, _) => OpenProfileManager(surface.Tape);
        _shell()?.ShowSurface(surface);
        return surface;
    }

    /// <summary>The manager's changes reach the tape's currency profile at once.</summary>
    public TapeProfileManagerViewModel OpenProfileManager(ExpandedTapeViewModel? tape = null)
    {
        var manager = new TapeProfileManagerViewModel(_profiles);
        manager.BackRequested += (_, _) => _shell()?.CloseSurface();
        manager.EditRequested += (_, profile) => OpenProfileEditor(manager, profile);
        if (tape?.Currency is { } currency)
        {
            manager.ProfilesChanged += async (_, _) =>
            {
                currency.ReloadProfiles();
                await tape.RefreshCurrencyAsync();
            };
        }
        _shell()?.ShowSurface(manager);
        return manager;
    }

    public TapeProfileEditorViewModel OpenProfileEditor(TapeProfileManagerViewModel manager, TapeProfile? profile)
    {
        var editor = new TapeProfileEditorViewModel(profile);
        editor.Saved += (_, saved) =>
        {
            manager.SaveProfile(saved);
            _shell()?.CloseSurface();
        };
        editor.Cancelled += (_, _) => _shell()?.CloseSurface();
        _shell()?.ShowSurface(editor);
        return editor;
    }
}
