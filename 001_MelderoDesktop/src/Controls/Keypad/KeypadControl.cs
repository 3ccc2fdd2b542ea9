using Avalonia;
using Avalonia.Controls;
using Meldero.Desktop.Input;

namespace Meldero.Desktop.Controls.Keypad;

/// <summary>
/// Lays out a keypad's keys as <see cref="Keycap"/>s in a grid by their cells; a press
/// sends the key's command to <see cref="CommandSink"/>.
/// </summary>
public sealed class KeypadControl : Decorator
{
    public double Gap { get; set; } = 8;
    public double KeyMinHeight { get; set; } = 54;
    public Meldero.Engine.Leibniz.IStringProvider? StringProvider { get; set; }

    public static readonly StyledProperty<IReadOnlyList<KeyDef>?> KeysProperty =
        AvaloniaProperty.Register<KeypadControl, IReadOnlyList<KeyDef>?>(nameof(Keys));

    public static readonly StyledProperty<ICalculatorInput?> CommandSinkProperty =
        AvaloniaProperty.Register<KeypadControl, ICalculatorInput?>(nameof(CommandSink));

    static KeypadControl()
    {
        KeysProperty.Changed.AddClassHandler<KeypadControl>((k, _) => k.Rebuild());
    }

    public IReadOnlyList<KeyDef>? Keys
    {
        get => GetValue(KeysProperty);
        set => SetValue(KeysProperty, value);
    }

    public ICalculatorInput? CommandSink
    {
        get => GetValue(CommandSinkProperty);
        set => SetValue(CommandSinkProperty, value);
    }

    private void Rebuild()
    {
        var keys = Keys ?? Array.Empty<KeyDef>();
        var grid = new Grid { RowSpacing = Gap, ColumnSpacing = Gap };
        var rows = keys.Count == 0 ? 0 : keys.Max(k => k.Row) + 1;
        var cols = keys.Count == 0 ? 0 : keys.Max(k => k.Col) + 1;
        for (var r = 0; r < rows; r++)
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        for (var c = 0; c < cols; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        foreach (var key in keys)
        {
            var cap = new Keycap
            {
                Variant = key.Variant,
                Label = key.Label,
                SecondLabel = key.SecondLabel,
                AutomationName = key.AutomationName,
                MinHeight = KeyMinHeight,
                Focusable = false,
            };
            cap.Click += (_, _) => CommandSink?.Execute(key.Command);
            Grid.SetRow(cap, key.Row);
            Grid.SetColumn(cap, key.Col);
            grid.Children.Add(cap);
        }

        Child = grid;
    }
}
