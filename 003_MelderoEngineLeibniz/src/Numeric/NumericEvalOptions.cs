/*
 * Carries settings for numeric evaluation; the only one is the angle mode, which defaults to
 * degrees.
 */
namespace Meldero.Engine.Leibniz.Numeric;

public sealed record NumericEvalOptions
{
    public NumericEvalOptions(AngleMode angleMode = AngleMode.Degrees)
    {
        AngleMode = angleMode;
    }

    public AngleMode AngleMode { get; init; }

    public static NumericEvalOptions Default { get; } = new();
}
