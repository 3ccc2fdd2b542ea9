namespace Meldero.Engine.Leibniz;

/// <summary>
/// Runs engine work on the already-running evaluation thread. Used by
/// <see cref="FunctionDispatcher"/> when no host dispatcher
/// is wired — the contract is that <i>every</i> engine-side place that needs
/// a dispatch hook can call <see cref="IEngineDispatcher.DispatchAsync{T}(System.Func{CancellationToken,System.Threading.Tasks.Task{T}},CancellationToken)"/>
/// without a null-check, and an unwired host gets the same observable
/// semantics as a host that wires one (completion, cancellation translation
/// to <see cref="OperationCanceledException"/>, error propagation).
/// </summary>
/// <remarks>
/// Inline rather than thread-hopping because the engine work is
/// CPU-bound and runs synchronously inside its caller's existing
/// synchronous chain — paying for a thread hop here would only add
/// latency.
/// </remarks>
internal sealed class InlineEngineDispatcher : IEngineDispatcher
{
    /// <summary>
    /// Stateless, so one shared instance serves every dispatcher and context.
    /// </summary>
    public static readonly InlineEngineDispatcher Instance = new();

    public Task<T> DispatchAsync<T>(Func<CancellationToken, T> work, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(work);
        // A token already cancelled means the work is never started.
        if (ct.IsCancellationRequested) return Task.FromCanceled<T>(ct);
        try
        {
            // Any exception other than a matching cancellation escapes synchronously rather than
            // becoming a faulted task.
            return Task.FromResult(work(ct));
        }
        catch (OperationCanceledException oce) when (oce.CancellationToken == ct)
        {
            return Task.FromCanceled<T>(ct);
        }
    }

    public Task DispatchAsync(Action<CancellationToken> work, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(work);
        // Same contract as the generic overload: pre-cancelled work never runs.
        if (ct.IsCancellationRequested) return Task.FromCanceled(ct);
        try
        {
            work(ct);
            return Task.CompletedTask;
        }
        catch (OperationCanceledException oce) when (oce.CancellationToken == ct)
        {
            return Task.FromCanceled(ct);
        }
    }

    public Task<T> DispatchAsync<T>(Func<CancellationToken, Task<T>> work, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(work);
        // No additional dispatch needed — the async work already runs on the calling
        // thread's continuation, which is what the inline path promises.
        return ct.IsCancellationRequested ? Task.FromCanceled<T>(ct) : work(ct);
    }
}
