using System.Diagnostics;

namespace Meldero.Desktop.SecretStores;

/// <summary>Clipboard seam for the key mover's paste half (copy needs no clipboard: it
/// writes a file the user carries by copy-paste). Windows:
/// <c>Clipboard.GetTextAsync</c>/<c>SetTextAsync</c>; macOS: <c>pbpaste</c>/<c>pbcopy</c>
/// through the same <c>Process.Start</c> + <c>StandardInput.WriteAsync(UTF8)</c> +
/// <c>WaitForExitAsync</c> relay discipline as
/// <see cref="KeychainNative"/> (argv channels are not a clipboard; stdin carries the
/// supplied token with no argv and no shell - LIFECYCLE.md §9.6's discipline at a
/// different seam).</summary>
public interface IKeyClipboard
{
    /// <summary>
    /// On macOS the text goes to pbcopy through stdin, never argv, so it stays off the process
    /// argument list.
    /// </summary>
    Task SetTextAsync(string text, CancellationToken ct);

    /// <summary>
    /// The paste half of the key mover reads its text from here.
    /// </summary>
    Task<string> GetTextAsync(CancellationToken ct);
}
