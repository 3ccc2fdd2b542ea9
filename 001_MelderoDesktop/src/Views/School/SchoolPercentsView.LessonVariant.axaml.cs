using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Meldero.Desktop.Controls.Percents;
using Meldero.Desktop.ViewModels.School.Percents;

namespace Meldero.Desktop.Views.School;

/// <summary>
/// The percents lesson. UI only — ALL state lives in <see cref="PercentsViewModel"/>, which is
/// acquired onto this (transient) view once, in the constructor, via the DataContext that the
/// tab host assigned before InitializeComponent. InlineText renders through the XAML-styleable
/// PercentInlines.RunsProperty, which the view binds per-operation.
/// </summary>
public partial class SchoolPercentsView : UserControl
{
    /// <summary>
    /// DataContext must already hold a PercentsViewModel here; if it is null or another type, the
    /// first use below throws.
    /// </summary>
    private PercentsViewModel VM => (PercentsViewModel)DataContext!;

    public SchoolPercentsView()
    {
        AvaloniaXamlLoader.Load(this);
        // Acquired only once per view, in the constructor, paired with the release on detach.
        VM.AcquireView();
        DetachedFromVisualTree += (_, _) => VM.ReleaseView();
    }
}
