namespace Meldero.Engine.Security;

/// <summary>Asks the user for the passphrase a secret store or key container needs.</summary>
public interface ISecretPassphraseProvider
{
    Task<string> GetPassphraseAsync(CancellationToken ct);
}
