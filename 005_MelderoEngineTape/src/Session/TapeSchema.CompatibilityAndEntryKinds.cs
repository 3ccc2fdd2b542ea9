/*
 * Four outcomes of a schema compatibility check, and lowercase string constants, one for each
 * entry kind.
 */
namespace Meldero.Engine.Tape.Session;

public enum SchemaCompatibility
{
    Accept,
    AcceptWithWarningHigherMinor,
    MigrateForward,
    RefuseHigherMajor
}

public static class EntryKinds
{
    public const string Input = "input";
    public const string Result = "result";
    public const string Annotation = "annotation";
    public const string Error = "error";
}
