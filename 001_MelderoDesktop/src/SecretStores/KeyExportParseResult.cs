/*
 * Parse statuses for a key-export container, and the failure kinds an import reports.
 */
namespace Meldero.Desktop.SecretStores;

public enum KeyExportParseStatus { Ok, NotAContainer, Corrupt }

public enum KeyImportFailureKind
{
    None,
    NotAContainer,
    Corrupt,
    AuthenticationFailed,
    MalformedPayload,
    Expired,
    CreatedInFuture,
}
