using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Meldero.Desktop.Input;
using Meldero.Engine.Leibniz;

namespace Meldero.Desktop.Controls.Keypad;

/// <summary>
/// Lays out a keypad's base keys as <see cref="Keycap"/>s in a grid by their cells; a press
/// sends the key's command to <see cref="CommandSink"/>. After SHIFT, 2nd or CTRL the next key
/// sends the command of its cell on that layer, where the layout has one.
/// </summary>
public sealed class KeypadControl : Decorator
{
    private const double Gap = 8;
    private const double KeyMinHeight = 54;

    public static readonly StyledProperty<IReadOnlyList<KeyDef>?> KeysProperty =
        AvaloniaProperty.Register<KeypadControl, IReadOnlyList<KeyDef>?>(nameof(Keys));

    public static readonly StyledProperty<ICalculatorInput?> CommandSinkProperty =
        AvaloniaProperty.Register<KeypadControl, ICalculatorInput?>(nameof(CommandSink));

    /// <summary>Gives the keys' localised labels (<see cref="KeyDef.GlyphLocalization"/>) and spoken phrases.</summary>
    public static readonly StyledProperty<IStringProvider?> StringProviderProperty =
        AvaloniaProperty.Register<KeypadControl, IStringProvider?>(nameof(StringProvider));

    // The layer waiting for its key, per sink, so that keypads sharing one machine share it too.
    private static readonly ConditionalWeakTable<ICalculatorInput, StrongBox<KeyLayer>> Armed = new();

    static KeypadControl()
    {
        KeysProperty.Changed.AddClassHandler<KeypadControl>((k, _) => k.Rebuild());
        StringProviderProperty.Changed.AddClassHandler<KeypadControl>((k, _) => k.Rebuild());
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

    public IStringProvider? StringProvider
    {
        get => GetValue(StringProviderProperty);
        set => SetValue(StringProviderProperty, value);
    }

    private void Rebuild()
    {
        var all = Keys ?? Array.Empty<KeyDef>();
        var keys = all.Where(k => k.Layer == KeyLayer.Base).ToList();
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
                Label = LabelOf(key),
                SecondLabel = key.SecondLabel,
                Glyph = key.Glyph,
                ShiftGlyph = key.ShiftTitle,
                CtrlGlyph = key.AltGlyph,
                AutomationName = key.AutomationName ?? key.AltAdorner,
                StringProvider = StringProvider,
                MinHeight = KeyMinHeight,
                Focusable = false,
            };
            cap.Click += (_, _) => Press(key, all);
            Grid.SetRow(cap, key.Row);
            Grid.SetColumn(cap, key.Col);
            grid.Children.Add(cap);
        }

        Child = grid;
    }

    private string LabelOf(KeyDef key)
    {
        if (key.GlyphLocalization is null || StringProvider is null)
            return key.Label;
        var text = StringProvider.Get(key.GlyphLocalization);
        return text == key.GlyphLocalization ? key.Label : text;
    }

    private void Press(KeyDef key, IReadOnlyList<KeyDef> all)
    {
        if (CommandSink is not { } sink)
            return;
        var armed = Armed.GetOrCreateValue(sink);
        var command = key.Command;
        var layer = command switch
        {
            CalcCommand.Shift => KeyLayer.Shift,
            CalcCommand.Third => KeyLayer.Third,
            _ => (KeyLayer?)null,
        };
        if (layer is { } pressed)
        {
            // A modifier toggles its layer; the sink hears it too, for its annunciator.
            armed.Value = armed.Value == pressed ? KeyLayer.Base : pressed;
        }
        else
        {
            if (armed.Value != KeyLayer.Base &&
                all.FirstOrDefault(k => k.Layer == armed.Value && k.Row == key.Row && k.Col == key.Col) is { } shifted)
                command = shifted.Command;
            armed.Value = KeyLayer.Base;
        }

        // The layouts send one bracket command for both keys; the label says which side.
        if (command is CalcCommand.Paren { Side: ParenSide.None })
            command = new CalcCommand.Paren(key.Label == ")" ? ParenSide.Close : ParenSide.Open);
        sink.Execute(command);
    }
}
