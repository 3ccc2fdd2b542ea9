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
    private const double Gap = 8;
    private const double KeyMinHeight = 54;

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

        _layer = KeyLayer.Base;
        // Keys of the 2nd and 3rd layers sit on a base key's cell: they are not drawn, a press of
        // that base key sends them while their layer is on.
        foreach (var key in keys.Where(k => k.KeyLayer == KeyLayer.Base))
        {
            var cap = new Keycap
            {
                Variant = key.Variant,
                Label = key.Label,
                Glyph = key.Glyph,
                SecondLabel = key.SecondLabel,
                CtrlGlyph = key.LabelThird ?? key.LabelNav,
                AutomationName = key.AutomationName,
                MinHeight = KeyMinHeight,
                Focusable = false,
            };
            cap.Click += (_, _) => Press(key, keys);
            Grid.SetRow(cap, key.Row);
            Grid.SetColumn(cap, key.Col);
            Grid.SetRowSpan(cap, key.RowSpan);
            Grid.SetColumnSpan(cap, key.ColSpan);
            grid.Children.Add(cap);
        }

        Child = grid;
    }

    private KeyLayer _layer;

    /// <summary>2nd and 3rd switch the layer for the next key; a key with no face there sends its base command.</summary>
    private void Press(KeyDef key, IReadOnlyList<KeyDef> keys)
    {
        var command = key.Command;
        if (command is CalcCommand.Second or CalcCommand.Third)
        {
            var layer = command is CalcCommand.Second ? KeyLayer.Second : KeyLayer.Third;
            _layer = _layer == layer ? KeyLayer.Base : layer;
        }
        else if (_layer != KeyLayer.Base)
        {
            command = keys.FirstOrDefault(k => k.KeyLayer == _layer && k.Row == key.Row && k.Col == key.Col)?.Command ?? command;
            _layer = KeyLayer.Base;
        }
        CommandSink?.Execute(command);
    }
}
