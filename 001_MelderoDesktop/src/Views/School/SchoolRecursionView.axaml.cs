/*
 * Builds a side panel of text rows from a SchoolRecursionViewModel and keeps a horizontal scroller
 * in step with the view model's TrainIndex. On load the view finds two named controls, fills the
 * panel, and starts a 50 ms timer that polls TrainIndex and scrolls only when it changes. A fixed
 * set of view-model property notifications clears and rebuilds the panel, with the row content
 * chosen by Mode. Clicking a row in Teach mode writes that property's name back into the view
 * model's SelectedProperty.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;

namespace Meldero.Desktop.Views.School;

public partial class SchoolRecursionView : UserControl
{
    /// <summary>
    /// Null until OnLoaded finds "TrainScroll", so CheckTrainIndex and ScrollToIndex return early
    /// before then.
    /// </summary>
    private ScrollViewer? _scroller;
    private StackPanel? _propsStack;
    private DispatcherTimer? _trainTimer;
    /// <summary>
    /// Starts at -1 so that the first tick with any index of 0 or above counts as a change and
    /// scrolls.
    /// </summary>
    private int _lastTrainIndex = -1;

    public SchoolRecursionView()
    {
        InitializeComponent();
        // Subscribed here, as a data context set before the view loads changes before OnLoaded.
        DataContextChanged += OnDataContextChanged;
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        _scroller   = this.FindControl<ScrollViewer>("TrainScroll");
        _propsStack = this.FindControl<StackPanel>("PropsStack");

        // Needed because a data context set before load reaches RebuildPropsStack while
        // _propsStack is still null, and that call returns without drawing.
        RebuildPropsStack();

        // Poll for train index changes driven by the BoxerWindow digit buttons
        _trainTimer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(50) };
        _trainTimer.Tick += (_, _) => CheckTrainIndex();
        _trainTimer.Start();
    }

    protected override void OnUnloaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnUnloaded(e);
        // The timer is only stopped here; OnLoaded creates a fresh one each time the view loads
        // again.
        _trainTimer?.Stop();
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Any other data context type leaves the panel as it was.
        if (DataContext is not ViewModels.School.SchoolRecursionViewModel vm) return;
        vm.PropertyChanged += (_, a) =>
        {
            // TrainIndex is not among these names, so its changes reach the view only through the
            // CheckTrainIndex polling.
            if (a.PropertyName is nameof(ViewModels.School.SchoolRecursionViewModel.Mode)
                or nameof(ViewModels.School.SchoolRecursionViewModel.TrainItems)
                or nameof(ViewModels.School.SchoolRecursionViewModel.ProofSteps)
                or nameof(ViewModels.School.SchoolRecursionViewModel.AdaptiveSteps)
                or nameof(ViewModels.School.SchoolRecursionViewModel.AdaptiveMoment)
                or nameof(ViewModels.School.SchoolRecursionViewModel.AdaptiveSalience)
                or nameof(ViewModels.School.SchoolRecursionViewModel.SelectedProperty)
                or nameof(ViewModels.School.SchoolRecursionViewModel.EditedExpression)
                or nameof(ViewModels.School.SchoolRecursionViewModel.Advisory)
                or nameof(ViewModels.School.SchoolRecursionViewModel.InverseSummary))
                RebuildPropsStack();
        };
        // Draws the new view model's current state at once, without waiting for its first
        // notification.
        RebuildPropsStack();
    }

    private void CheckTrainIndex()
    {
        if (DataContext is not ViewModels.School.SchoolRecursionViewModel vm) return;
        if (_scroller == null) return;
        // Scrolling only on a change means a manual scroll by the user is not reset on every 50 ms
        // tick.
        if (vm.TrainIndex != _lastTrainIndex)
        {
            _lastTrainIndex = vm.TrainIndex;
            ScrollToIndex(vm.TrainIndex);
        }
    }

    private void ScrollToIndex(int idx)
    {
        if (_scroller == null || idx < 0) return;
        // Each item is assumed to take 100 pixels horizontally, so index 3 gives an offset of
        // (300, 0).
        _scroller.Offset = new Vector(idx * 100, 0);
    }
    // Priority colours: Essential=gold, Useful=blue, Situational=gray,
    //                   Nuisance=orange, Dangerous=red, ProofCondition=teal
    // -------------------------------------------------------------------------

    private void RebuildPropsStack()
    {
        if (_propsStack == null || DataContext is not ViewModels.School.SchoolRecursionViewModel vm) return;
        // Rows are rebuilt from scratch each time, so the old TextBlocks and their press handlers
        // are dropped together.
        _propsStack.Children.Clear();

        // Mode is matched as an exact string, and any value other than these four leaves the panel
        // empty.
        switch (vm.Mode)
        {
            case "Teach":
                foreach (var prop in vm.ProofProperties)
                {
                    // An unknown priority falls back to the same symbol as Situational.
                    string dot = prop.Priority switch {
                        "Essential"      => "⚜",   // gold — always active, all passes
                        "Useful"         => "◉",   // blue — content-driven
                        "Situational"    => "○",   // gray — dormant until keyword
                        "Nuisance"       => "⚠",   // orange — Pass 1 only
                        "Dangerous"      => "☠",   // red — pass-aware exclusion
                        "ProofCondition" => "✓",   // teal — Pass 2 proof edges
                        _ => "○" };
                    // Tag carries the property view model so that OnPropertyPressed can recover
                    // which property was clicked.
                    var tb = new TextBlock
                    {
                        Text = $"{dot} {prop.Name}",
                        FontSize = 11,
                        Margin = new Avalonia.Thickness(0, 2),
                        Tag = prop
                    };
                    tb.PointerPressed += OnPropertyPressed;
                    _propsStack.Children.Add(tb);
                }
                break;

            case "Inverse":
                _propsStack.Children.Add(new TextBlock
                {
                    Text = vm.InverseSummary,
                    FontFamily = new FontFamily("Consolas, Courier New, monospace"),
                    FontSize = 10,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Foreground = Avalonia.Media.Brushes.Cyan
                });
                break;

            case "Change":
                foreach (var step in vm.AdaptiveSteps)
                    _propsStack.Children.Add(new TextBlock
                    {
                        Text = step,
                        FontFamily = new FontFamily("Consolas, Courier New, monospace"),
                        FontSize = 10,
                        Foreground = Avalonia.Media.Brushes.PaleGreen,
                        Margin = new Avalonia.Thickness(0, 2)
                    });
                break;

            case "Proof":
                // When IsVerified is true, the banner is added before the step lines so it sits at
                // the top of the list.
                if (vm.IsVerified)
                    _propsStack.Children.Add(new TextBlock
                    {
                        Text = "✓ VERIFIED",
                        Foreground = Avalonia.Media.Brushes.LimeGreen,
                        FontWeight = Avalonia.Media.FontWeight.Bold,
                        FontSize = 12,
                        Margin = new Avalonia.Thickness(0, 4, 0, 4)
                    });
                // Colour follows the step's first character, so "✓ …" is LimeGreen, "✗ …" is
                // OrangeRed, and anything else is LightGray.
                foreach (var step in vm.ProofSteps)
                    _propsStack.Children.Add(new TextBlock
                    {
                        Text         = step,
                        FontFamily   = new FontFamily("Consolas, Courier New, monospace"),
                        FontSize     = 10,
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        Foreground   = step.StartsWith("✓")
                                         ? Avalonia.Media.Brushes.LimeGreen
                                         : step.StartsWith("✗")
                                             ? Avalonia.Media.Brushes.OrangeRed
                                             : Avalonia.Media.Brushes.LightGray
                    });
                break;
        }
    }

    private void OnPropertyPressed(object? sender, PointerPressedEventArgs e)
    {
        // Returns silently if the sender is not a tagged TextBlock or the data context is no
        // longer this view model.
        if (sender is not TextBlock tb
            || tb.Tag is not ViewModels.School.SchoolRecursionViewModel.PropertyViewModel prop
            || DataContext is not ViewModels.School.SchoolRecursionViewModel vm) return;
        // If the view model raises PropertyChanged for SelectedProperty, the listener in
        // OnDataContextChanged rebuilds the panel.
        vm.SelectedProperty = prop.Name;
    }
}
