/*
 * Builds the Base-N page in code and binds every control to its DataContext by property name, so
 * the view model is never referenced by type here. One vertical stack runs from top to bottom:
 * base and word-size choices, the number's text box, an error note, the conversions, a
 * sideways-scrolling bit strip, an operand with the operation keys, and the working rows. All
 * operation keys share ApplyCommand and name their operation through their own caption.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Meldero.Desktop.Localisation;
using static Meldero.Desktop.Views.School.SchoolLayout;

namespace Meldero.Desktop.Views.School;

/// <summary>
/// The Base-N surface's main layout around the bit template: the input base and word size, the
/// number, its four bases, the clickable bits, the bitwise operations and their working.
/// </summary>
public partial class SchoolBaseNView : UserControl
{
    public SchoolBaseNView()
    {
        IServiceProvider? services = null;
        var panel = new StackPanel { Spacing = 14, Margin = new Thickness(28, 22) };
        // Each choice passes its number to a shared command: "HEX" sends 16 to SelectBaseCommand,
        // and "16-bit" sends 16 to SelectWordSizeCommand. The empty 24-wide border only spaces the
        // two groups apart.
        panel.Children.Add(Row(
            Choice("BIN", "SelectBaseCommand", 2, "IsBin"), Choice("OCT", "SelectBaseCommand", 8, "IsOct"),
            Choice("DEC", "SelectBaseCommand", 10, "IsDec"), Choice("HEX", "SelectBaseCommand", 16, "IsHex"),
            new Border { Width = 24 },
            Choice("8-bit", "SelectWordSizeCommand", 8, "Is8"), Choice("16-bit", "SelectWordSizeCommand", 16, "Is16"),
            Choice("32-bit", "SelectWordSizeCommand", 32, "Is32")));

        var input = new TextBox { FontSize = 24, MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 320 };
        // Writing back on every property change lets the view model reparse the number at each
        // keystroke, not only when the box loses focus.
        input.Bind(TextBox.TextProperty, new ReflectionBinding("Input") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        panel.Children.Add(input);

        var error = new Border { HorizontalAlignment = HorizontalAlignment.Left };
        error.Classes.Add("bn-mnote");
        error.Classes.Add("error");
        error.Child = new TextBlock().With(t => t.Bind(TextBlock.TextProperty, new ReflectionBinding("Error")));
        // The note stays in the layout but is hidden while HasError is false.
        error.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasError"));
        panel.Children.Add(error);

        var conversions = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) =>
            {
                var name = new TextBlock { Width = 60, VerticalAlignment = VerticalAlignment.Center };
                name.Classes.Add("bn-reg-name");
                name.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
                var value = new TextBlock { FontSize = 20 };
                value.Classes.Add("bn-reg-val");
                value.Bind(TextBlock.TextProperty, new ReflectionBinding("Value"));
                // Each conversion row puts a 60-wide name beside its value, so the values line up
                // in one column.
                return new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2), Children = { name, value } };
            }),
        };
        conversions.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Conversions"));
        panel.Children.Add(conversions);

        // Heading hides itself while the count at "Bits.Count" is zero, so the caption appears
        // only over a strip that has bits.
        panel.Children.Add(Heading("Bits (click one to flip it)".Tr(), "Bits.Count"));
        // Long words such as 32 bits can overrun the page, so the strip scrolls sideways instead
        // of widening the whole stack.
        panel.Children.Add(new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = (Control)SchoolBitViewBuilder.BuildBitsList(services!),
        });

        var operand = new TextBox { MinWidth = 160, PlaceholderText = "operand".Tr() };
        operand.Bind(TextBox.TextProperty, new ReflectionBinding("Operand") { Mode = BindingMode.TwoWay });
        panel.Children.Add(Row(operand, Key("AND"), Key("OR"), Key("XOR"), Key("NOT"), Key("SHL"), Key("SHR")));

        panel.Children.Add(Heading("Working".Tr(), "Working.Count"));
        var working = new ItemsControl
        {
            MaxWidth = 640,
            HorizontalAlignment = HorizontalAlignment.Left,
            ItemTemplate = new FuncDataTemplate<object>((_, _) =>
                ((Control)SchoolBitViewBuilder.BuildBitRowGrid(services!)).With(c => c.Bind(TextBlock.FontFamilyProperty, c.GetResourceObservable("font.mono")))),
        };
        working.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Working"));
        panel.Children.Add(working);
        Content = new ScrollViewer { Content = panel };
    }

    private static Button Key(string op)
    {
        // The operation name is also the command parameter, so pressing "SHL" calls ApplyCommand
        // with "SHL".
        var key = new Button { Content = op, CommandParameter = op, MinWidth = 56, HorizontalContentAlignment = HorizontalAlignment.Center };
        key.Classes.Add("bn-key");
        key.Classes.Add("op");
        key.Bind(Button.CommandProperty, new ReflectionBinding("ApplyCommand"));
        return key;
    }
}
