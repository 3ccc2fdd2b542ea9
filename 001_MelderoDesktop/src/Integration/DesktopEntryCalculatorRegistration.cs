/*
 * Lets the settings make Meldero the Linux calculator by writing, reading and deleting one desktop
 * entry file. ForThisPlatform picks the implementation: an unsupported one with a localised reason
 * outside Linux or inside Flatpak, and otherwise one whose file sits in the XDG data home's
 * applications folder. Register writes the Exec line with the executable in quotes, and Read
 * parses that line back to tell whether the entry is Meldero's and in which mode. Unregister goes
 * through Read, so it removes only an entry that starts this executable, and IO or permission
 * failures come back as InvalidOperationException with a localised message.
 */
namespace Meldero.Desktop.Integration;

/// <summary>
/// Linux: Meldero as the calculator through a desktop entry in the user's applications folder
/// whose Exec line starts the calculator-only launch. The file is read again on every
/// <see cref="Read"/>.
/// </summary>
public sealed class DesktopEntryCalculatorRegistration : IDefaultCalculatorRegistration
{
    public const string FileName = "meldero-calculator.desktop";

    private readonly string _entryPath;
    private readonly string _executable;

    public DesktopEntryCalculatorRegistration(string applicationsFolder, string executable)
    {
        // The entry's full path is fixed here; its folder may not exist yet, because Register
        // creates it before writing.
        _entryPath = Path.Combine(applicationsFolder, FileName);
        _executable = executable;
    }

    /// <summary>The registration this platform offers; one with no registration path says why.</summary>
    public static IDefaultCalculatorRegistration ForThisPlatform()
    {
        if (!OperatingSystem.IsLinux())
            return new UnsupportedCalculatorRegistration(
                Localisation.Loc.Get("settings.system.defaultCalculator.unsupported.platform"));
        if (Environment.GetEnvironmentVariable("FLATPAK_ID") is not null)
            return new UnsupportedCalculatorRegistration(
                Localisation.Loc.Get("settings.system.defaultCalculator.unsupported.flatpak"));
        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // An unset or empty XDG_DATA_HOME falls back to ~/.local/share, so the entry lands in
        // ~/.local/share/applications.
        if (string.IsNullOrEmpty(dataHome))
            dataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        // Started through the dotnet host (dotnet Meldero.Desktop.dll): the entry starts the program's launcher beside it.
        var executable = Environment.ProcessPath ?? "meldero";
        if (Path.GetFileNameWithoutExtension(executable) == "dotnet")
            executable = Path.Combine(AppContext.BaseDirectory, "Meldero.Desktop");
        return new DesktopEntryCalculatorRegistration(Path.Combine(dataHome, "applications"), executable);
    }

    public bool IsSupported => true;

    public string? UnsupportedReason => null;

    public DefaultCalculatorStatus Read()
    {
        if (!File.Exists(_entryPath))
            return new(DefaultCalculatorState.NotRegistered);
        // Takes the text after "Exec=" on the first such line. With no Exec line, exec is empty,
        // the program is empty too, and the entry counts as another program's with an empty owner.
        var exec = File.ReadLines(_entryPath).FirstOrDefault(l => l.StartsWith("Exec=", StringComparison.Ordinal))?[5..] ?? "";
        // A quoted program runs to the next quote, which is how Register writes it. With no
        // closing quote, IndexOf gives -1, Math.Max turns that into 1, and the program is empty.
        // An unquoted program ends at the first space.
        var program = exec.StartsWith('"') ? exec[1..Math.Max(1, exec.IndexOf('"', 1))] : exec.Split(' ')[0];
        // The entry counts as Meldero's only when it names this exact executable and carries the
        // calculator-only flag; --fast then picks the mode.
        if (program != _executable || !exec.Contains("--calculator-only"))
            return new(DefaultCalculatorState.RegisteredOther, program);
        return new(exec.Contains("--fast") ? DefaultCalculatorState.RegisteredFast : DefaultCalculatorState.RegisteredNormal);
    }

    public void Register(bool fastMode)
    {
        var args = fastMode ? "--calculator-only --fast" : "--calculator-only";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_entryPath)!);
            File.WriteAllText(_entryPath,
                "[Desktop Entry]\nType=Application\nName=Meldero Calculator\n"
                + $"Exec=\"{_executable}\" {args}\nCategories=Utility;Calculator;\nTerminal=false\n");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(Localisation.Loc.Get("settings.system.defaultCalculator.failed", e.Message), e);
        }
    }

    public void Unregister()
    {
        try
        {
            // Reading first leaves an entry that names another program in place, and a missing
            // file is no error.
            if (Read().State is DefaultCalculatorState.RegisteredNormal or DefaultCalculatorState.RegisteredFast)
                File.Delete(_entryPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(Localisation.Loc.Get("settings.system.defaultCalculator.failed", e.Message), e);
        }
    }
}

/// <summary>A platform with no registration path: every Read says Unsupported.</summary>
public sealed class UnsupportedCalculatorRegistration(string reason) : IDefaultCalculatorRegistration
{
    public bool IsSupported => false;

    public string? UnsupportedReason => reason;

    public DefaultCalculatorStatus Read() => new(DefaultCalculatorState.Unsupported);

    public void Register(bool fastMode) => throw new InvalidOperationException(reason);

    public void Unregister() => throw new InvalidOperationException(reason);
}
