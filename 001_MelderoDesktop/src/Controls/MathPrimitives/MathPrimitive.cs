using System.Globalization;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace Meldero.Desktop.Controls.MathPrimitives;

/// <summary>
/// Base of the small math figures (fraction, root, power) drawn from text pieces in the
/// control's font; <see cref="InkOverride"/> replaces the foreground ink.
/// </summary>
public abstract class MathPrimitive : TemplatedControl
{
    public static readonly StyledProperty<IBrush?> InkOverrideProperty =
        AvaloniaProperty.Register<MathPrimitive, IBrush?>(nameof(InkOverride));

    static MathPrimitive()
    {
        AffectsRender<MathPrimitive>(InkOverrideProperty, ForegroundProperty);
        AffectsMeasure<MathPrimitive>(FontSizeProperty, FontFamilyProperty);
    }

    public IBrush? InkOverride
    {
        get => GetValue(InkOverrideProperty);
        set => SetValue(InkOverrideProperty, value);
    }

    protected IBrush Ink => InkOverride ?? Foreground ?? Brushes.Black;

    /// <summary>A piece of text at <paramref name="scale"/> times the font size.</summary>
    protected FormattedText Piece(string? text, double scale = 1) =>
        new(text ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily, FontStyle, FontWeight), FontSize * scale, Ink);

    protected override Size MeasureOverride(Size availableSize) => Layout(null);

    public override void Render(DrawingContext context) => Layout(context);

    /// <summary>Draws the figure when given a context, and returns its size either way.</summary>
    protected abstract Size Layout(DrawingContext? context);
}

/// <summary>A fraction: numerator over a bar over denominator.</summary>
public sealed class FracPresenter : MathPrimitive
{
    public static readonly StyledProperty<string?> NumeratorProperty =
        AvaloniaProperty.Register<FracPresenter, string?>(nameof(Numerator));

    public static readonly StyledProperty<string?> DenominatorProperty =
        AvaloniaProperty.Register<FracPresenter, string?>(nameof(Denominator));

    static FracPresenter() => AffectsMeasure<FracPresenter>(NumeratorProperty, DenominatorProperty);

    public string? Numerator
    {
        get => GetValue(NumeratorProperty);
        set => SetValue(NumeratorProperty, value);
    }

    public string? Denominator
    {
        get => GetValue(DenominatorProperty);
        set => SetValue(DenominatorProperty, value);
    }

    protected override Size Layout(DrawingContext? context)
    {
        var num = Piece(Numerator);
        var den = Piece(Denominator);
        var width = Math.Max(num.Width, den.Width) + 4;
        var barY = num.Height + 1.5;
        if (context is not null)
        {
            context.DrawText(num, new Point((width - num.Width) / 2, 0));
            context.DrawLine(new Pen(Ink, 1.2), new Point(0, barY), new Point(width, barY));
            context.DrawText(den, new Point((width - den.Width) / 2, barY + 1.5));
        }
        return new Size(width, barY + 1.5 + den.Height);
    }
}

/// <summary>A square root: the radical sign with a bar over the radicand.</summary>
public sealed class RootPresenter : MathPrimitive
{
    public static readonly StyledProperty<string?> RadicandProperty =
        AvaloniaProperty.Register<RootPresenter, string?>(nameof(Radicand));

    static RootPresenter() => AffectsMeasure<RootPresenter>(RadicandProperty);

    public string? Radicand
    {
        get => GetValue(RadicandProperty);
        set => SetValue(RadicandProperty, value);
    }

    protected override Size Layout(DrawingContext? context)
    {
        var body = Piece(Radicand);
        var h = body.Height + 2;
        var sign = h * 0.5;
        if (context is not null)
        {
            var pen = new Pen(Ink, 1.2);
            context.DrawLine(pen, new Point(0, h * 0.6), new Point(sign * 0.3, h * 0.5));
            context.DrawLine(pen, new Point(sign * 0.3, h * 0.5), new Point(sign * 0.6, h));
            context.DrawLine(pen, new Point(sign * 0.6, h), new Point(sign, 1));
            context.DrawLine(pen, new Point(sign, 1), new Point(sign + body.Width + 2, 1));
            context.DrawText(body, new Point(sign + 1, 2));
        }
        return new Size(sign + body.Width + 2, h);
    }
}

/// <summary>A base with a raised superscript.</summary>
public sealed class SupSubPresenter : MathPrimitive
{
    public static readonly StyledProperty<string?> BaseTextProperty =
        AvaloniaProperty.Register<SupSubPresenter, string?>(nameof(BaseText));

    public static readonly StyledProperty<string?> SuperscriptProperty =
        AvaloniaProperty.Register<SupSubPresenter, string?>(nameof(Superscript));

    static SupSubPresenter() => AffectsMeasure<SupSubPresenter>(BaseTextProperty, SuperscriptProperty);

    public string? BaseText
    {
        get => GetValue(BaseTextProperty);
        set => SetValue(BaseTextProperty, value);
    }

    public string? Superscript
    {
        get => GetValue(SuperscriptProperty);
        set => SetValue(SuperscriptProperty, value);
    }

    protected override Size Layout(DrawingContext? context)
    {
        var body = Piece(BaseText);
        var sup = Piece(Superscript, 0.6);
        var raise = sup.Height * 0.45;
        if (context is not null)
        {
            context.DrawText(body, new Point(0, raise));
            context.DrawText(sup, new Point(body.Width + 1, 0));
        }
        return new Size(body.Width + 1 + sup.Width, raise + body.Height);
    }
}
