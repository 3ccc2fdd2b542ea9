/*
 * Builds the running program. Initialize loads the XAML resources and then adds one set of styles
 * filled by a list of populators. OnFrameworkInitializationCompleted does its work only under a
 * classic desktop lifetime. It loads the settings, builds the connectors, the tape session, the
 * tape surfaces and the library, then creates the main window, whose view model asks
 * CreateModeView for each mode's view. The fields CreateModeView reads (_session, _connectors,
 * _tapeSurfaces, _library, _settings) are all set before that view model exists. The settings
 * opener, onboarding, store review and update check are attached once the window is in place.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Styling;
using Avalonia.Threading;
using CompiledAvaloniaXaml;
using Meldero.Desktop.Connectors;
using Meldero.Desktop.Licensing;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.Input;
using Meldero.Desktop.Settings;
using Meldero.Desktop.Tape;
using Meldero.Desktop.ViewModels;
using Meldero.Desktop.Views;
using Meldero.Desktop.Views.Financial;
using Meldero.Desktop.ViewModels.Financial;

namespace Meldero.Desktop;

public partial class App : Application
{
    /// <summary>The one tape session the modes' calculators evaluate in; made at start with the connectors.</summary>
    private DesktopTapeSession _session = new();

    /// <summary>The connector registry and context, handed to every run context the program builds.</summary>
    private DesktopConnectors _connectors = null!;

    /// <summary>The CAS notebook's .cas open and save pickers, over the main window.</summary>
    private readonly Notebook.CasNotebookStoragePickers _casPickers = new(() =>
        (Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow);
    /// <summary>The expanded tape, the tape profiles and their editor, opened over the mode.</summary>
    private TapeSurfaces _tapeSurfaces = null!;
    /// <summary>The sequence library, made at start and handed to Programming.</summary>
    private Library.LibraryService? _library;
    /// <summary>The settings store, handed to the surfaces that keep files beside it.</summary>
    private ISettingsStore? _settings;

    /// <summary>Each mode's view, made once so that a mode keeps its work across tab changes.</summary>
    private readonly Dictionary<CalculatorMode, object?> _views = new();

    /// <summary>The localisation table for the keypads' labels and spoken phrases.</summary>
    private readonly LocStringProvider _strings = new();

    public override void Initialize()
    {
        // The design resources (App.axaml) come first: the styles below look them up.
        AvaloniaXamlLoader.Load(this);
        // One root service provider with no parent is shared by every populator below.
        var serviceProvider = XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null);
        var styles = new Styles();
        // Every populator receives the same provider and adds to the same Styles object, so this
        // array's order is the order in which their styles are added.
        Action<IServiceProvider, Styles>[] populators =
        [
            AuthoringStylesPopulator.PopulateTapeStyles, AuthoringStylesPopulator.PopulateCardStyles,
            AuthoringStylesPopulator.PopulateEquationStyles, AuthoringStylesPopulator.PopulateRecursionStyles,
            AuthoringStylesPopulator.PopulateEngineerMatrixStyles, AuthoringStylesPopulator.PopulateGraphStyles,
            AuthoringStylesPopulator.PopulateStatisticsStyles, AuthoringStylesPopulator.PopulateDistributionStyles, AuthoringStylesPopulator.PopulateTapeExpandedStyles,
            AuthoringStylesPopulator.PopulateButtonStyles, AuthoringStylesPopulator.PopulateChipStyles,
            AuthoringStylesPopulator.BuildKeypadStyles, AuthoringStylesPopulator.BuildOnboardingStyles,
            AuthoringStylesPopulator.PopulateKeycapStyles, AuthoringStylesPopulator.PopulateDisplayStyles,
            AuthoringStylesPopulator.PopulateGraph3DStyles, AuthoringStylesPopulator.PopulateMathPrimitiveStyles,
        ];
        foreach (var populate in populators)
            populate(serviceProvider, styles);
        // The populated set goes in as one nested Styles entry, after whatever App.axaml itself
        // declared.
        Styles.Add(styles);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Under any other lifetime nothing here runs, and only the base call below is made.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Desktop.Args may be null; the empty array keeps the Contains checks below working.
            var args = desktop.Args ?? [];
            var store = new JsonSettingsStore(JsonSettingsStore.DefaultFolder);
            // The settings must be loaded before any store.Settings read below.
            store.Load();
            _settings = store;
            // Connectors need the loaded settings and the data folder, and everything that follows
            // takes its registry and context from them.
            _connectors = new DesktopConnectors(store.Settings, JsonSettingsStore.DefaultFolder);
            // The session made by the field initializer is replaced here with one built over the
            // connectors.
            _session = new DesktopTapeSession(_connectors.Registry, _connectors.Context);
            // Null until the main window's view model is made below; the lambda handed to
            // TapeSurfaces reads this variable when called, so it sees the view model once it has
            // been assigned.
            MainWindowViewModel? shell = null;
            _tapeSurfaces = new TapeSurfaces(_session, store.Settings.NumberFormat,
                new JsonTapeProfilesStore(JsonSettingsStore.DefaultFolder),
                new CurrencyRateService(_connectors.Registry, _connectors.Context),
                new ExpandedTapePrinter(_connectors.Registry, _connectors.Context), () => shell);
            // Library requests give up after ten seconds.
            _library = new Library.LibraryService(Library.LibraryService.DefaultFolder, new HttpClient { Timeout = TimeSpan.FromSeconds(10) });
            _library.EnsureDefaultSource();
            // The same mapping as SetTheme: only the exact strings "light" and "dark" pick a
            // variant, so "Dark" or null gives Default.
            RequestedThemeVariant = store.Settings.Theme switch
            {
                "light" => ThemeVariant.Light,
                "dark" => ThemeVariant.Dark,
                _ => ThemeVariant.Default,
            };
            // The verdict is read synchronously, because the main view model takes it as a
            // constructor argument.
            var verdict = new FreeTierVerdictReader().ReadAsync(CancellationToken.None).GetAwaiter().GetResult();
            // Shutdown is posted to the UI thread rather than called from inside the timer's
            // callback.
            var timer = new FreeTimerService(FreeTimerService.DefaultSidecarPath, FreeTimerService.AllowanceSeconds,
                code => Dispatcher.UIThread.Post(() => desktop.Shutdown(code)));
            // The timer is disposed when the application exits.
            desktop.Exit += (_, _) => timer.Dispose();
            // With --calculator-only, onboarding is skipped; the mode tabs are hidden only when
            // --fast is also given.
            var calculatorOnly = args.Contains("--calculator-only");
            // The factory passes the current number format, but CreateModeView returns the cached
            // view after a mode's first call, so only the first format counts.
            desktop.MainWindow = new MainWindow
            {
                DataContext = shell = new MainWindowViewModel(mode => CreateModeView(mode, store.Settings.NumberFormat),
                    timer, verdict, store.Settings, calculatorOnly)
                {
                    ShowModeTabs = !(calculatorOnly && args.Contains("--fast")),
                },
            };
            var mainViewModel = (MainWindowViewModel)desktop.MainWindow.DataContext!;
            // The settings hook needs the main window as owner, so it is set only after the window
            // exists.
            mainViewModel.OpenSettings = () => OpenSettings(store, mainViewModel, desktop.MainWindow);
            // Appearance is applied after the window is made; SetLanguage's false result for a
            // non-English culture is ignored here.
            ApplyAppearance(store.Settings);
            // Onboarding appears only on the first run, and not in calculator-only mode; it waits
            // for the window's Opened event.
            if (store.WasFirstRun && !calculatorOnly)
                ShowOnboarding(store, mainViewModel, desktop.MainWindow);
            // Started without being awaited, so startup does not wait for it.
            _ = new StoreReview.StoreReviewPrompt(
                    new StoreReview.JsonReviewStateStore(Path.Combine(JsonSettingsStore.DefaultFolder, "review-state.json")),
                    new StoreReview.UnavailableStoreReviewLauncher())
                .OnLaunchAsync(CancellationToken.None);
            // Also not awaited; the check returns null without contacting anything when auto-check
            // is off or the capability is None.
            _ = CheckForUpdateAsync(store.Settings,
                Updater.UpdateEnvironment.CapabilityFor(Updater.UpdateEnvironment.PackageFormat, store.Settings.UpdateManifestUrl),
                Version.Parse(Views.Settings.AboutPane.AppVersion), AppContext.BaseDirectory, mainViewModel);
        }
        // The base call runs for every lifetime, after the setup above.
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>The view of a mode; modes without a view yet show a plain placeholder.</summary>
    private object? CreateModeView(CalculatorMode mode, DisplayFormatSettings format)
        => _views.TryGetValue(mode, out var view) ? view : _views[mode] = mode switch
        {
            CalculatorMode.Simple => new SimpleModeView { DataContext = new SimpleModeViewModel(new TapeViewModel(_session), _session, format, _strings, _tapeSurfaces.Chrome) },
            CalculatorMode.Programming => new ProgrammingView { DataContext = new ViewModels.Programming.ProgrammingViewModel(_connectors.Registry, _connectors.Context, openSettings: OpenSettingsFromMode, library: _library) },
            CalculatorMode.ProgrammingPlus => new ProgrammingPlusView { DataContext = new ViewModels.Programming.ProgrammingPlusViewModel(_connectors.Registry, _connectors.Context,
                openSettings: OpenSettingsFromMode, library: _library, secrets: _connectors.Secrets) },
            CalculatorMode.Financial => new FinancialView { DataContext = new FinancialViewModel(_session, _connectors.Registry, _connectors.Context) },
            CalculatorMode.School => new Views.School.SchoolShellView { DataContext = new SchoolModeViewModel(_session, format, _strings, _settings, _tapeSurfaces.Chrome) },
            CalculatorMode.Engineer => new Views.Engineer.EngineerView { DataContext = new ViewModels.Engineer.EngineerViewModel(_session, format,
                _casPickers, _casPickers, _tapeSurfaces.Chrome, Path.Combine(JsonSettingsStore.DefaultFolder, "CasRecovery"), _settings?.Settings) },
            _ => new TextBlock
            {
                Text = Loc.Get("shell.mode.later", ModeCatalog.Entries.First(e => e.Mode == mode).Title),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            },
        };
}
