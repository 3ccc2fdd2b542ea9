/*
 * An IR statement with no fields of its own; only the Kind constant tells it apart.
 */
namespace Meldero.Engine.Leibniz.Ir;

/// <summary>Advance to next loop iteration.</summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class ContinueStatement : IrStatement
{
    public const string KindValue = "ContinueStatement";

    public override string Kind => KindValue;
}
