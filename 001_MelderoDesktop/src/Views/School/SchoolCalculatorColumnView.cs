/*
 * Builds the calculator's left column whenever a calculate view model arrives as DataContext, and
 * clears it for any other context. The display and the DEG/RAD switch share the top row, and the
 * two keypads below send their keys straight to the view model's machine. A tunnelling key handler
 * on the whole column turns arrows and shifted digits into machine commands. The column takes
 * focus when it loads, so typed keys reach that handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Meldero.Desktop.Controls.Display;
using Meldero.Desktop.Controls.Keypad;
using Meldero.Desktop.Input;
using Meldero.Desktop.ViewModels.School;
using Meldero.Engine.Leibniz;

namespace Meldero.Desktop.Views.School;

/// <summary>
/// Calculate's left column: the textbook display with its DEG/RAD switch over the scientific and
/// numeric keypads; typed keys drive the machine too (arrows move the cursor, ( ) ^ as on the keys).
/// Its DataContext is the <see cref="SchoolCalculateViewModel"/>.
/// </summary>
public sealed class SchoolCalculatorColumnView : UserControl
{
    private readonly Button _degrees = AngleButton("DEG");
    private readonly Button _radians = AngleButton("RAD");

    public SchoolCalculatorColumnView()
    {
        Focusable = true;
        // Tunnel routing lets the column see a key on its way down, before any focused child can
        // handle it.
        AddHandler(KeyDownEvent, OnSurfaceKeyDown, RoutingStrategies.Tunnel);
        _degrees.Click += (_, _) => SetAngle(AngleMode.Degrees);
        _radians.Click += (_, _) => SetAngle(AngleMode.Radians);
    }

    private static Button AngleButton(string text)
    {
        // The button is not focusable, so clicking DEG or RAD leaves focus on the column and typed
        // keys keep reaching its handler.
        var button = new Button { Content = text, Focusable = false };
        button.Classes.Add("g3-seg-item");
        return button;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is not SchoolCalculateViewModel vm)
        {
            Content = null;
            return;
        }

        var display = new TextbookDisplay { DataContext = vm.Display };
        var switcher = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 16, 20, 0),
            Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { _degrees, _radians } },
        };
        switcher.Classes.Add("g3-seg");
        // The keypads take the height the display leaves and shrink to it, so a tall result keeps
        // their bottom row on screen (the column is 660 wide, SchoolCalculateView's first column).
        var keypads = new Viewbox
        {
            Stretch = Avalonia.Media.Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new StackPanel { Width = 660, Children = { Keypad(vm, vm.SciKeys), Keypad(vm, vm.NumKeys) } },
        };
        Grid.SetRow(keypads, 1);
        // The rows are Auto then star: the display takes its natural height and the keypads get
        // the rest. The switcher shares the display's cell and sits over its top right corner.
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children = { new Grid { Children = { display, switcher } }, keypads },
        };
        // Brings the switch into line with the angle mode of the machine now in the DataContext.
        ShowAngle();
    }

    /// <summary>
    /// Both keypads send their keys to the same machine and take their captions from the view
    /// model's strings.
    /// </summary>
    private static KeypadControl Keypad(SchoolCalculateViewModel vm, IReadOnlyList<KeyDef> keys) => new()
    {
        Margin = new Thickness(20, 8, 20, 0),
        Keys = keys,
        CommandSink = vm.Machine,
        StringProvider = vm.Strings,
    };

    private void SetAngle(AngleMode mode)
    {
        if (DataContext is SchoolCalculateViewModel vm)
            vm.Machine.AngleMode = mode;
        ShowAngle();
    }

    private void ShowAngle()
    {
        // Without a calculate view model the mode is null, so both buttons lose their "on" class.
        var mode = (DataContext as SchoolCalculateViewModel)?.Machine.AngleMode;
        _degrees.Classes.Set("on", mode == AngleMode.Degrees);
        _radians.Classes.Set("on", mode == AngleMode.Radians);
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        Focus();
    }

    private void OnSurfaceKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys typed into a text box are left alone, so the box's own editing still works.
        if (DataContext is not SchoolCalculateViewModel vm || e.Source is TextBox)
            return;
        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // Shift+9, Shift+0 and Shift+6 are checked before the general map, so they give "(", ")"
        // and the power template, the way those shifted keys give ( ) ^ on a US layout. Every
        // other key goes to KeyboardCommandMap.
        var command = e.Key switch
        {
            Key.Left => new CalcCommand.Navigate(NavigateDirection.Left),
            Key.Right => new CalcCommand.Navigate(NavigateDirection.Right),
            Key.Up => new CalcCommand.Navigate(NavigateDirection.Up),
            Key.Down => new CalcCommand.Navigate(NavigateDirection.Down),
            Key.D9 when shift => new CalcCommand.Paren(ParenSide.Open),
            Key.D0 when shift => new CalcCommand.Paren(ParenSide.Close),
            Key.D6 when shift => new CalcCommand.Template(TemplateKind.Power),
            _ => KeyboardCommandMap.Map(e.Key, e.KeyModifiers),
        };
        // A null command means the key does nothing here, so it passes on unhandled along the rest
        // of the route.
        if (command is null)
            return;
        vm.Machine.Execute(command);
        // Marking the key handled stops a child control from acting on the same key a second time.
        e.Handled = true;
    }
}
