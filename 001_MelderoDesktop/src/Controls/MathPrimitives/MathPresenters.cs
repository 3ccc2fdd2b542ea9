using Avalonia;
using Avalonia.Media;

namespace Meldero.Desktop.Controls.MathPrimitives;

/// <summary>A definite integral: the integral sign with its limits, the integrand and d<see cref="Variable"/>.</summary>
public sealed class IntegralPresenter : MathPrimitive
{
    public static readonly StyledProperty<string?> LowerProperty =
        AvaloniaProperty.Register<IntegralPresenter, string?>(nameof(Lower));

    public static readonly StyledProperty<string?> UpperProperty =
        AvaloniaProperty.Register<IntegralPresenter, string?>(nameof(Upper));

    public static readonly StyledProperty<string?> IntegrandProperty =
        AvaloniaProperty.Register<IntegralPresenter, string?>(nameof(Integrand));

    public static readonly StyledProperty<string> VariableProperty =
        AvaloniaProperty.Register<IntegralPresenter, string>(nameof(Variable), "x");

    static IntegralPresenter() => AffectsMeasure<IntegralPresenter>(LowerProperty, UpperProperty, IntegrandProperty, VariableProperty);

    public string? Lower { get => GetValue(LowerProperty); set => SetValue(LowerProperty, value); }
    public string? Upper { get => GetValue(UpperProperty); set => SetValue(UpperProperty, value); }
    public string? Integrand { get => GetValue(IntegrandProperty); set => SetValue(IntegrandProperty, value); }
    public string Variable { get => GetValue(VariableProperty); set => SetValue(VariableProperty, value); }

    protected override Size Layout(DrawingContext? context)
    {
        var sign = Piece("∫", 1.6);
        var upper = Piece(Upper, 0.55);
        var lower = Piece(Lower, 0.55);
        var body = Piece(Integrand + " d" + Variable);
        var limits = Math.Max(upper.Width, lower.Width);
        var height = Math.Max(sign.Height, upper.Height + body.Height + lower.Height * 0.5);
        if (context is not null)
        {
            context.DrawText(sign, new Point(0, (height - sign.Height) / 2));
            context.DrawText(upper, new Point(sign.Width, 0));
            context.DrawText(lower, new Point(sign.Width, height - lower.Height));
            context.DrawText(body, new Point(sign.Width + limits + 3, (height - body.Height) / 2));
        }
        return new Size(sign.Width + limits + 3 + body.Width, height);
    }
}

/// <summary>A big operator (Σ by default, or Π) with its bounds above and below and its body beside it.</summary>
public sealed class BigOpPresenter : MathPrimitive
{
    public static readonly StyledProperty<string> SymbolProperty =
        AvaloniaProperty.Register<BigOpPresenter, string>(nameof(Symbol), "Σ");

    public static readonly StyledProperty<string?> LowerProperty =
        AvaloniaProperty.Register<BigOpPresenter, string?>(nameof(Lower));

    public static readonly StyledProperty<string?> UpperProperty =
        AvaloniaProperty.Register<BigOpPresenter, string?>(nameof(Upper));

    public static readonly StyledProperty<string?> BodyProperty =
        AvaloniaProperty.Register<BigOpPresenter, string?>(nameof(Body));

    static BigOpPresenter() => AffectsMeasure<BigOpPresenter>(SymbolProperty, LowerProperty, UpperProperty, BodyProperty);

    public string Symbol { get => GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }
    public string? Lower { get => GetValue(LowerProperty); set => SetValue(LowerProperty, value); }
    public string? Upper { get => GetValue(UpperProperty); set => SetValue(UpperProperty, value); }
    public string? Body { get => GetValue(BodyProperty); set => SetValue(BodyProperty, value); }

    protected override Size Layout(DrawingContext? context)
    {
        var sign = Piece(Symbol, 1.5);
        var upper = Piece(Upper, 0.55);
        var lower = Piece(Lower, 0.55);
        var body = Piece(Body);
        var column = Math.Max(sign.Width, Math.Max(upper.Width, lower.Width));
        var height = upper.Height + sign.Height + lower.Height;
        if (context is not null)
        {
            context.DrawText(upper, new Point((column - upper.Width) / 2, 0));
            context.DrawText(sign, new Point((column - sign.Width) / 2, upper.Height));
            context.DrawText(lower, new Point((column - lower.Width) / 2, upper.Height + sign.Height));
            context.DrawText(body, new Point(column + 3, upper.Height + (sign.Height - body.Height) / 2));
        }
        return new Size(column + 3 + body.Width, height);
    }
}

/// <summary>A matrix (or a column vector) of text cells between square brackets.</summary>
public sealed class MatrixPresenter : MathPrimitive
{
    private const double CellGap = 10;

    public static readonly StyledProperty<IReadOnlyList<IReadOnlyList<string>>?> CellsProperty =
        AvaloniaProperty.Register<MatrixPresenter, IReadOnlyList<IReadOnlyList<string>>?>(nameof(Cells));

    public static readonly StyledProperty<bool> IsAccentProperty =
        AvaloniaProperty.Register<MatrixPresenter, bool>(nameof(IsAccent));

    static MatrixPresenter()
    {
        AffectsMeasure<MatrixPresenter>(CellsProperty);
        AffectsRender<MatrixPresenter>(IsAccentProperty);
    }

    /// <summary>The rows, each a list of cells; short rows leave their last cells empty.</summary>
    public IReadOnlyList<IReadOnlyList<string>>? Cells { get => GetValue(CellsProperty); set => SetValue(CellsProperty, value); }

    /// <summary>Draws the matrix in the accent ink (the Engineer's newest result).</summary>
    public bool IsAccent { get => GetValue(IsAccentProperty); set => SetValue(IsAccentProperty, value); }

    protected override Size Layout(DrawingContext? context)
    {
        var rows = (Cells ?? Array.Empty<IReadOnlyList<string>>()).Select(r => r.Select(c => Piece(c)).ToArray()).ToArray();
        var columns = rows.Length == 0 ? 0 : rows.Max(r => r.Length);
        var widths = Enumerable.Range(0, columns).Select(c => rows.Max(r => c < r.Length ? r[c].Width : 0)).ToArray();
        var rowHeight = Piece("0").Height;
        var bracket = FontSize * 0.3;
        var width = bracket * 2 + widths.Sum() + CellGap * (columns + 1);
        var height = Math.Max(rowHeight, rows.Length * rowHeight) + 4;
        if (context is not null)
        {
            var ink = IsAccent && this.TryFindResource("brush.accent", ActualThemeVariant, out var accent) && accent is IBrush brush ? brush : Ink;
            var pen = new Pen(ink, 1.2);
            foreach (var (x, inward) in new[] { (0.5, bracket), (width - 0.5, -bracket) })
            {
                context.DrawLine(pen, new Point(x + inward, 0.5), new Point(x, 0.5));
                context.DrawLine(pen, new Point(x, 0.5), new Point(x, height - 0.5));
                context.DrawLine(pen, new Point(x, height - 0.5), new Point(x + inward, height - 0.5));
            }
            for (var r = 0; r < rows.Length; r++)
            {
                var x = bracket + CellGap;
                for (var c = 0; c < columns; c++)
                {
                    if (c < rows[r].Length)
                    {
                        rows[r][c].SetForegroundBrush(ink);
                        context.DrawText(rows[r][c], new Point(x + widths[c] - rows[r][c].Width, 2 + r * rowHeight));
                    }
                    x += widths[c] + CellGap;
                }
            }
        }
        return new Size(width, height);
    }
}
