/*
 * Bundles a function descriptor with optional plain, cancellable and callable bodies, each
 * defaulting to null.
 */
namespace Meldero.Engine.Leibniz.NumericalMethods;
public sealed record NumericalMethodsFunctionEntry(
    FunctionDescriptor Descriptor,
    NumericalMethodsFunction Body = null,
    NumericalMethodsCancellableFunction CancellableBody = null,
    NumericalMethodsCallableFunction CallableBody = null)
{
    /// <summary>
    /// Set only by CancellableBody; Body plays no part in either flag.
    /// </summary>
    public bool IsCancellable => CancellableBody is not null;
    public bool IsCallable => CallableBody is not null;
}
