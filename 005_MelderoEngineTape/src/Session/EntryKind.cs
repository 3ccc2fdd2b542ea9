/*
 * The four kinds a tape entry can be: input, result, annotation or error.
 */
namespace Meldero.Engine.Tape.Session;

public enum EntryKind
{
    Input,
    Result,
    Annotation,
    Error
}
