/*
 * Builds a fresh tree of Avalonia controls from the node list and sets it as Content. Nothing is
 * patched, so every change to Nodes, Editable or FontSize replaces the whole tree. Line walks one
 * list into a horizontal panel and calls itself for fraction parts, radicands and exponents, each
 * at a font size derived from its parent's. Brushes and the font are bound to resource keys, so a
 * theme switch recolours the built controls without a rebuild.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Meldero.Desktop.Input;

namespace Meldero.Desktop.Controls.Display;

/// <summary>
/// Lays out textbook nodes as they are written: runs coloured by kind, fractions stacked over a
/// bar, roots under a radical, exponents raised and smaller, and the cursor while editing.
/// </summary>
public sealed class TextbookNodePresenter : ContentControl
{
    public static readonly StyledProperty<IReadOnlyList<SchoolEchoNode>?> NodesProperty =
        AvaloniaProperty.Register<TextbookNodePresenter, IReadOnlyList<SchoolEchoNode>?>(nameof(Nodes));

    /// <summary>Shows the cursor node; without it the caret is left out.</summary>
    public static readonly StyledProperty<bool> EditableProperty =
        AvaloniaProperty.Register<TextbookNodePresenter, bool>(nameof(Editable));

    /// <summary>The machine the nodes come from, for a host that sends keys through the presenter.</summary>
    public static readonly StyledProperty<ICalculatorInput?> CommandSinkProperty =
        AvaloniaProperty.Register<TextbookNodePresenter, ICalculatorInput?>(nameof(CommandSink));

    static TextbookNodePresenter()
    {
        NodesProperty.Changed.AddClassHandler<TextbookNodePresenter>((p, _) => p.Rebuild());
        EditableProperty.Changed.AddClassHandler<TextbookNodePresenter>((p, _) => p.Rebuild());
        // FontSize is watched because nested sizes are computed from it once, at build time;
        // without this handler the tree would keep its old sizes.
        FontSizeProperty.Changed.AddClassHandler<TextbookNodePresenter>((p, _) => p.Rebuild());
    }

    public IReadOnlyList<SchoolEchoNode>? Nodes
    {
        get => GetValue(NodesProperty);
        set => SetValue(NodesProperty, value);
    }

    public bool Editable
    {
        get => GetValue(EditableProperty);
        set => SetValue(EditableProperty, value);
    }

    public ICalculatorInput? CommandSink
    {
        get => GetValue(CommandSinkProperty);
        set => SetValue(CommandSinkProperty, value);
    }

    /// <summary>
    /// A null list still yields an empty panel, so a rebuild never leaves Content null.
    /// </summary>
    private void Rebuild() => Content = Line(Nodes ?? Array.Empty<SchoolEchoNode>(), FontSize);

    /// <summary>
    /// Sizes compound with nesting: a fraction inside a fraction at base size 20 lays out its inner
    /// parts at 20 × 0.7 × 0.7 = 9.8.
    /// </summary>
    private Control Line(IReadOnlyList<SchoolEchoNode> nodes, double size)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var node in nodes)
        {
            switch (node)
            {
                case SchoolEchoNode.Run run:
                    line.Children.Add(Text(run.Text, run.Kind, size));
                    break;
                case SchoolEchoNode.Fraction fraction:
                    // The bar's thickness follows the font at size/16, but is at least 1 px: 1 px
                    // at size 16 or less, 2 px at 32.
                    var bar = new Border { Height = Math.Max(1, size / 16), Margin = new Thickness(0, 2) };
                    bar.Bind(Border.BackgroundProperty, bar.GetResourceObservable("brush.ink"));
                    line.Children.Add(new StackPanel
                    {
                        Margin = new Thickness(size / 8, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            Centred(Line(fraction.Numerator, size * 0.7)),
                            bar,
                            Centred(Line(fraction.Denominator, size * 0.7)),
                        },
                    });
                    break;
                case SchoolEchoNode.Root root:
                    // Only the top border is set, so it forms the line over the radicand, with the
                    // same thickness rule as the fraction bar.
                    var radicand = new Border
                    {
                        BorderThickness = new Thickness(0, Math.Max(1, size / 16), 0, 0),
                        Padding = new Thickness(2, 2, 2, 0),
                        Child = Line(root.Radicand, size),
                    };
                    radicand.Bind(Border.BorderBrushProperty, radicand.GetResourceObservable("brush.ink"));
                    // The radical sign uses the Number kind, so it takes the plain ink brush, and
                    // it is set at 1.1 times the radicand's size.
                    line.Children.Add(new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { Text("√", EchoTokenKind.Number, size * 1.1), radicand },
                    });
                    break;
                case SchoolEchoNode.Power power:
                    // Only the exponent is added; its base is whichever node came before it in the
                    // same list. Top alignment plus a bottom margin of half the size lifts the
                    // 0.6× exponent above the neighbouring runs.
                    var exponent = Line(power.Exponent, size * 0.6);
                    exponent.VerticalAlignment = VerticalAlignment.Top;
                    exponent.Margin = new Thickness(1, 0, 0, size * 0.5);
                    line.Children.Add(exponent);
                    break;
                // With Editable false this case does not match and the caret adds nothing; any
                // node kind not listed is dropped the same way.
                case SchoolEchoNode.Caret when Editable:
                    var caret = new Border { Width = 2, Height = size * 1.1, Margin = new Thickness(1, 0), VerticalAlignment = VerticalAlignment.Center };
                    caret.Bind(Border.BackgroundProperty, caret.GetResourceObservable("brush.accent"));
                    line.Children.Add(caret);
                    break;
            }
        }
        return line;
    }

    /// <summary>
    /// Alters the child in place and returns it, so the call can sit inside a collection
    /// initializer.
    /// </summary>
    private static Control Centred(Control child)
    {
        child.HorizontalAlignment = HorizontalAlignment.Center;
        return child;
    }

    private static TextBlock Text(string text, EchoTokenKind kind, double size)
    {
        var block = new TextBlock { Text = text, FontSize = size, VerticalAlignment = VerticalAlignment.Center };
        block.Bind(TextBlock.FontFamilyProperty, block.GetResourceObservable("font.display"));
        // Operators and functions take the accent, parentheses the dim ink, and every other kind,
        // numbers included, the plain ink.
        block.Bind(TextBlock.ForegroundProperty, block.GetResourceObservable(kind switch
        {
            EchoTokenKind.Operator or EchoTokenKind.Function => "brush.accent",
            EchoTokenKind.Paren => "brush.ink.dim",
            _ => "brush.ink",
        }));
        return block;
    }
}
