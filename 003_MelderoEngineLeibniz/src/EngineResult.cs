namespace Meldero.Engine.Leibniz;

/// <summary>
/// The result of an engine call: either a value or an <see cref="EngineError"/>.
/// </summary>
public readonly record struct EngineResult<T>
{
    private EngineResult(bool isSuccess, T value, EngineError? error)
    {
        IsSuccess = isSuccess;
        Value = value;
        Error = error;
    }

    public bool IsSuccess { get; }

    /// <summary>
    /// Holds the default of T when IsSuccess is false.
    /// </summary>
    public T Value { get; }

    public EngineError? Error { get; }

    public static EngineResult<T> Ok(T value) => new(true, value, null);

    /// <summary>
    /// Throws on a null error, so every failed result carries one.
    /// </summary>
    public static EngineResult<T> Fail(EngineError error) =>
        new(false, default!, error ?? throw new ArgumentNullException(nameof(error)));
}
