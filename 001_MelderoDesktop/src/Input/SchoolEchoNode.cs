namespace Meldero.Desktop.Input;

/// <summary>
/// One piece of textbook input or result as the textbook presenter lays it out: a coloured run,
/// or a figure (fraction, root, power) holding further nodes; <see cref="Caret"/> marks the cursor.
/// </summary>
public abstract record SchoolEchoNode
{
    public sealed record Run(string Text, EchoTokenKind Kind) : SchoolEchoNode;

    public sealed record Fraction(IReadOnlyList<SchoolEchoNode> Numerator, IReadOnlyList<SchoolEchoNode> Denominator) : SchoolEchoNode;

    public sealed record Root(IReadOnlyList<SchoolEchoNode> Radicand) : SchoolEchoNode;

    /// <summary>A raised exponent after what precedes it.</summary>
    public sealed record Power(IReadOnlyList<SchoolEchoNode> Exponent) : SchoolEchoNode;

    public sealed record Caret : SchoolEchoNode;

    /// <summary>The nodes as one line of plain text, e.g. for a spoken or copied form.</summary>
    public static string ToText(IEnumerable<SchoolEchoNode> nodes) => string.Concat(nodes.Select(n => n switch
    {
        Run r => r.Text,
        Fraction f => "(" + ToText(f.Numerator) + ")/(" + ToText(f.Denominator) + ")",
        Root r => "√(" + ToText(r.Radicand) + ")",
        Power p => "^(" + ToText(p.Exponent) + ")",
        _ => string.Empty,
    }));
}
