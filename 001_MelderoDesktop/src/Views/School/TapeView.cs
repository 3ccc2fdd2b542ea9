/*
 * Rebuilds its content on every DataContext change. A TapeViewModel gives a scrolling list of the
 * entries of a SchoolTapeHistory made from the tape's session; any other DataContext leaves the
 * view empty. Each row docks the entry's DisplayString on the right and its SourceText on the
 * left.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Meldero.Desktop.Tape;
using Meldero.Desktop.ViewModels;
using Meldero.Desktop.ViewModels.School;

namespace Meldero.Desktop.Views.School;

/// <summary>The session's tape as a list of lines, each with what it gave; its DataContext is a <see cref="TapeViewModel"/>.</summary>
public sealed class TapeView : UserControl
{
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Content is replaced rather than rebound, so each DataContext change builds a new
        // SchoolTapeHistory and list. The ?. in the template leaves both texts null if an entry is
        // null.
        Content = DataContext is TapeViewModel tape
            ? new ScrollViewer
            {
                Content = new ItemsControl
                {
                    Margin = new Avalonia.Thickness(18, 14),
                    ItemsSource = new SchoolTapeHistory(tape.Session).Entries,
                    ItemTemplate = new FuncDataTemplate<TapeEntryViewModel>((entry, _) => new DockPanel
                    {
                        Margin = new Avalonia.Thickness(0, 4),
                        Children =
                        {
                            new TextBlock { Text = entry?.DisplayString, [DockPanel.DockProperty] = Dock.Right },
                            new TextBlock { Text = entry?.SourceText, HorizontalAlignment = HorizontalAlignment.Left },
                        },
                    }),
                },
            }
            : null;
    }
}
