/*
 * Avalonia settings pane that loads its XAML on construction and exposes the app version from the
 * assembly's attributes.
 */
using System.Reflection;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Meldero.Desktop.Views.Settings;

public partial class AboutPane : UserControl
{
    public AboutPane()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public static string AppVersion
    {
        get
        {
            Assembly assembly = typeof(AboutPane).Assembly;
            string informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrEmpty(informationalVersion))
            {
                int num = informationalVersion.IndexOf('+');
                // Text after the first '+' is dropped, so "2.3.1+abc" gives "2.3.1"; with no '+'
                // (-1) or a leading '+' (0), the full string is returned.
                if (num <= 0)
                {
                    return informationalVersion;
                }

                return informationalVersion.Substring(0, num);
            }

            return assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        }
    }
}
