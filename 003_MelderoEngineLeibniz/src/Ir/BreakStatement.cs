/*
 * An IR statement with no fields of its own; its Kind constant is its only data.
 */
namespace Meldero.Engine.Leibniz.Ir;

/// <summary>Early exit from enclosing loop.</summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class BreakStatement : IrStatement
{
    public const string KindValue = "BreakStatement";

    public override string Kind => KindValue;
}
