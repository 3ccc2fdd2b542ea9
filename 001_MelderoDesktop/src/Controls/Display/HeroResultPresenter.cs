using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Meldero.Engine.Leibniz.Display;

namespace Meldero.Desktop.Controls.Display;

/// <summary>
/// The display's big number: its formatter runs as one line, exponent digits raised and smaller, shrunk
/// to fit the width down to <see cref="MinScale"/> of its size.
/// </summary>
public sealed class HeroResultPresenter : TextBlock
{
    public static readonly StyledProperty<IReadOnlyList<FormattedRun>?> RunsProperty =
        AvaloniaProperty.Register<HeroResultPresenter, IReadOnlyList<FormattedRun>?>(nameof(Runs));

    public static readonly StyledProperty<double> MinScaleProperty =
        AvaloniaProperty.Register<HeroResultPresenter, double>(nameof(MinScale), 0.4);

    private double _scale = 1;

    static HeroResultPresenter()
    {
        RunsProperty.Changed.AddClassHandler<HeroResultPresenter>((p, _) => p.RebuildInlines());
        AffectsMeasure<HeroResultPresenter>(MinScaleProperty);
    }

    public HeroResultPresenter()
    {
        TextAlignment = TextAlignment.Right;
    }

    public IReadOnlyList<FormattedRun>? Runs
    {
        get => GetValue(RunsProperty);
        set => SetValue(RunsProperty, value);
    }

    public double MinScale
    {
        get => GetValue(MinScaleProperty);
        set => SetValue(MinScaleProperty, value);
    }

    private void RebuildInlines()
    {
        var inlines = new InlineCollection();
        var raise = false;
        foreach (var run in Runs ?? Array.Empty<FormattedRun>())
        {
            // The exponent trailer (" × 10") is followed by the exponent digits, which are raised.
            inlines.Add(raise
                ? new Run(run.Text) { FontSize = FontSize * 0.45, BaselineAlignment = BaselineAlignment.Superscript }
                : new Run(run.Text));
            raise = run.IsExponent;
        }
        Inlines = inlines;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var natural = base.MeasureOverride(availableSize.WithWidth(double.PositiveInfinity));
        _scale = natural.Width > availableSize.Width
            ? Math.Max(MinScale, availableSize.Width / natural.Width)
            : 1;
        return natural * _scale;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        base.ArrangeOverride(finalSize / _scale);
        return finalSize;
    }

    /// <summary>Draws the text laid out at full size, scaled down into the arranged bounds.</summary>
    protected override void RenderTextLayout(DrawingContext context, Point origin)
    {
        using (context.PushTransform(Matrix.CreateScale(_scale, _scale)))
            base.RenderTextLayout(context, origin);
    }
}
