using Avalonia;

namespace Meldero.Desktop;

internal static class Program
{
    /// <summary>
    /// Starts the desktop app. <c>--calculator-only</c> (the default-calculator launch) shows only
    /// the Simple calculator; <c>--fast</c> with it also drops the tab strip.
    /// </summary>
    [STAThread]
    public static int Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
