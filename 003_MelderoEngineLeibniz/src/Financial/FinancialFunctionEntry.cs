
namespace Meldero.Engine.Leibniz.Financial;

/// <summary>
/// A financial function entry containing the descriptor and function body.
/// </summary>
/// <param name="Descriptor">The function descriptor.</param>
/// <param name="Body">The function implementation delegate.</param>
public sealed record FinancialFunctionEntry(
    FunctionDescriptor Descriptor,
    FinancialFunction Body);
