namespace Meldero.Engine.Leibniz;

/// <summary>
/// Carries an <see cref="EngineError"/> out of code that reports failure by throwing.
/// </summary>
public sealed class EngineException : Exception
{
    public EngineException(EngineError error)
        : base(error.Code)
    {
        Error = error;
    }

    public EngineError Error { get; }
}
