using Avalonia;
using Avalonia.Media;

namespace Meldero.Desktop.Controls.MathPrimitives;

/// <summary>
/// A matrix (or a column vector) drawn as its cell texts in right-aligned columns between two
/// square brackets; <see cref="IsAccent"/> draws it in the accent ink.
/// </summary>
public sealed class BracketedMatrixPresenter : MathPrimitive
{
    private const double CellGap = 14;
    private const double RowGap = 4;
    private const double Bracket = 7;

    public static readonly StyledProperty<IReadOnlyList<IReadOnlyList<string>>?> CellsProperty =
        AvaloniaProperty.Register<BracketedMatrixPresenter, IReadOnlyList<IReadOnlyList<string>>?>(nameof(Cells));

    public static readonly StyledProperty<bool> IsAccentProperty =
        AvaloniaProperty.Register<BracketedMatrixPresenter, bool>(nameof(IsAccent));

    static BracketedMatrixPresenter()
    {
        AffectsMeasure<BracketedMatrixPresenter>(CellsProperty);
        AffectsRender<BracketedMatrixPresenter>(IsAccentProperty);
    }

    /// <summary>The cell texts, row by row.</summary>
    public IReadOnlyList<IReadOnlyList<string>>? Cells
    {
        get => GetValue(CellsProperty);
        set => SetValue(CellsProperty, value);
    }

    public bool IsAccent
    {
        get => GetValue(IsAccentProperty);
        set => SetValue(IsAccentProperty, value);
    }

    protected override Size Layout(DrawingContext? context)
    {
        var rows = Cells ?? Array.Empty<IReadOnlyList<string>>();
        if (rows.Count == 0)
            return default;
        var ink = IsAccent && this.TryFindResource("brush.accent", ActualThemeVariant, out var accent) && accent is IBrush brush
            ? brush
            : Ink;
        var pieces = rows.Select(r => r.Select(t => Piece(t)).ToArray()).ToArray();
        var columns = pieces.Max(r => r.Length);
        var widths = Enumerable.Range(0, columns).Select(c => pieces.Max(r => c < r.Length ? r[c].Width : 0)).ToArray();
        var heights = pieces.Select(r => r.Length == 0 ? FontSize : r.Max(p => p.Height)).ToArray();
        var width = widths.Sum() + CellGap * (columns - 1) + 2 * (Bracket + 6);
        var height = heights.Sum() + RowGap * (rows.Count - 1) + 4;
        if (context is null)
            return new Size(width, height);

        var pen = new Pen(ink, 1.6);
        context.DrawLine(pen, new Point(1, 0), new Point(1, height));
        context.DrawLine(pen, new Point(1, 0), new Point(Bracket, 0));
        context.DrawLine(pen, new Point(1, height), new Point(Bracket, height));
        context.DrawLine(pen, new Point(width - 1, 0), new Point(width - 1, height));
        context.DrawLine(pen, new Point(width - 1, 0), new Point(width - Bracket, 0));
        context.DrawLine(pen, new Point(width - 1, height), new Point(width - Bracket, height));
        var y = 2.0;
        for (var r = 0; r < pieces.Length; r++)
        {
            var x = Bracket + 6;
            for (var c = 0; c < columns; c++)
            {
                if (c < pieces[r].Length)
                {
                    var piece = pieces[r][c];
                    piece.SetForegroundBrush(ink);
                    context.DrawText(piece, new Point(x + widths[c] - piece.Width, y));
                }
                x += widths[c] + CellGap;
            }
            y += heights[r] + RowGap;
        }
        return new Size(width, height);
    }
}
