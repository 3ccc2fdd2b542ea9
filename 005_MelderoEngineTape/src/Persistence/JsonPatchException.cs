namespace Meldero.Engine.Tape.Persistence;

/// <summary>
/// Raised when a JSON-Patch document is malformed, carries an unsupported
/// operation, or cannot be applied to its target.
/// </summary>
public sealed class JsonPatchException : Exception
{
    /// <summary>
    /// Replay catches this type to report a bad line or patch instead of failing the whole read.
    /// </summary>
    public JsonPatchException(string message) : base(message)
    {
    }
}
