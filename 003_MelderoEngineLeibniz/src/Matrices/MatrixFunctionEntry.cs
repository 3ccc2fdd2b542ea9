namespace Meldero.Engine.Leibniz.Matrices;

/// <summary>
/// Represents a registered matrix function with its descriptor and implementations.
/// </summary>
/// <param name="Descriptor">The function descriptor.</param>
/// <param name="Body">The eager matrix function implementation.</param>
/// <param name="CancellableBody">The optional cancellable implementation.</param>
public sealed record MatrixFunctionEntry(
    FunctionDescriptor Descriptor,
    MatrixFunction Body,
    MatrixCancellableFunction? CancellableBody)
{
    /// <summary>
    /// Gets a value indicating whether a cancellable implementation is available.
    /// </summary>
    public bool IsCancellable => CancellableBody is not null;
}
