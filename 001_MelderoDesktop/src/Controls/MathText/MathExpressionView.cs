using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;

namespace Meldero.Desktop.Controls.MathText;

/// <summary>
/// One line of typed math shown as written: <c>^2</c> and other whole-number powers raised,
/// <c>*</c> as a centred dot, <c>sqrt</c> as √ and <c>-</c> as a true minus.
/// </summary>
public sealed partial class MathExpressionView : TextBlock
{
    public static readonly StyledProperty<string?> ExpressionProperty =
        AvaloniaProperty.Register<MathExpressionView, string?>(nameof(Expression));

    private const string Superscripts = "⁰¹²³⁴⁵⁶⁷⁸⁹";

    static MathExpressionView()
    {
        ExpressionProperty.Changed.AddClassHandler<MathExpressionView>((v, _) => v.Text = Pretty(v.Expression));
    }

    public string? Expression
    {
        get => GetValue(ExpressionProperty);
        set => SetValue(ExpressionProperty, value);
    }

    public static string Pretty(string? expression)
    {
        if (string.IsNullOrEmpty(expression))
            return string.Empty;
        var text = Power().Replace(expression, m => string.Concat(m.Groups[1].Value.Select(d => Superscripts[d - '0'])));
        return text.Replace("sqrt", "√").Replace("*", "·").Replace('-', '−');
    }

    [GeneratedRegex(@"\^(\d+)")]
    private static partial Regex Power();
}
