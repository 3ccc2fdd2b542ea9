using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Meldero.Desktop.SecretStores;

/// <summary>One exported key: the secret store's key name and its value.</summary>
public sealed record KeyExportItem(string SecretKey, string Value);

/// <summary>What a <c>.castkeys</c> container holds once opened.</summary>
public sealed class KeyExportPayload
{
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>Null when the container does not expire.</summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>The recipient may not export these keys again.</summary>
    public bool ReExportLocked { get; init; }

    public IReadOnlyList<KeyExportItem> Items { get; init; } = [];
}

/// <summary>The outcome of opening a container: <see cref="Payload"/> is set when
/// <see cref="Failure"/> is <see cref="KeyImportFailureKind.None"/>.</summary>
public sealed record KeyImportResult(KeyImportFailureKind Failure, KeyExportPayload? Payload);

/// <summary>The <c>.castkeys</c> container: a magic, a version, the PBKDF2 salt, the AES-GCM nonce and
/// tag, then the encrypted JSON payload. On the clipboard it travels as armoured base64.</summary>
public static class KeyExportContainer
{
    internal static readonly byte[] Magic = "CKEY"u8.ToArray();
    internal const byte Version = 1;
    internal const int SaltSize = 16, NonceSize = 12, TagSize = 16;
    internal static int HeaderSize => Magic.Length + 1 + SaltSize + NonceSize + TagSize;

    private const string Begin = "-----BEGIN CASTKEYS-----", End = "-----END CASTKEYS-----";

    public static string ToClipboardText(byte[] container)
        => Begin + "\n" + Convert.ToBase64String(container, Base64FormattingOptions.InsertLineBreaks).Replace("\r\n", "\n") + "\n" + End + "\n";

    /// <summary>The container bytes of a clipboard text, or null when the text is not one.</summary>
    public static byte[]? FromClipboardText(string text)
    {
        int begin = text.IndexOf(Begin, StringComparison.Ordinal), end = text.IndexOf(End, StringComparison.Ordinal);
        if (begin < 0 || end < begin)
            return null;
        try
        {
            return Convert.FromBase64String(text[(begin + Begin.Length)..end]);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public static KeyExportParseStatus Parse(byte[] container)
        => container.Length < Magic.Length || !container.AsSpan(0, Magic.Length).SequenceEqual(Magic) ? KeyExportParseStatus.NotAContainer
            : container.Length <= HeaderSize || container[Magic.Length] != Version ? KeyExportParseStatus.Corrupt
            : KeyExportParseStatus.Ok;
}

/// <summary>Seals key payloads into passphrase-encrypted containers and opens them: AES-256-GCM
/// with a key derived from the passphrase by PBKDF2 (SHA-256).</summary>
public sealed class KeyPortabilityService
{
    private const int Iterations = 210_000;

    public byte[] Export(KeyExportPayload payload, string passphrase)
    {
        ArgumentNullException.ThrowIfNull(payload);
        byte[] plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload));
        byte[] salt = RandomNumberGenerator.GetBytes(KeyExportContainer.SaltSize);
        byte[] nonce = RandomNumberGenerator.GetBytes(KeyExportContainer.NonceSize);
        byte[] tag = new byte[KeyExportContainer.TagSize];
        byte[] cipher = new byte[plain.Length];
        using (var aes = new AesGcm(DeriveKey(passphrase, salt), KeyExportContainer.TagSize))
            aes.Encrypt(nonce, plain, cipher, tag, KeyExportContainer.Magic);
        return [.. KeyExportContainer.Magic, KeyExportContainer.Version, .. salt, .. nonce, .. tag, .. cipher];
    }

    /// <summary>Opens a container; an expired one, or one made in the future, is refused.</summary>
    public KeyImportResult Import(byte[] container, string passphrase, DateTimeOffset now)
    {
        switch (KeyExportContainer.Parse(container))
        {
            case KeyExportParseStatus.NotAContainer: return new(KeyImportFailureKind.NotAContainer, null);
            case KeyExportParseStatus.Corrupt: return new(KeyImportFailureKind.Corrupt, null);
        }
        int at = KeyExportContainer.Magic.Length + 1;
        var salt = container.AsSpan(at, KeyExportContainer.SaltSize);
        var nonce = container.AsSpan(at += KeyExportContainer.SaltSize, KeyExportContainer.NonceSize);
        var tag = container.AsSpan(at += KeyExportContainer.NonceSize, KeyExportContainer.TagSize);
        var cipher = container.AsSpan(at + KeyExportContainer.TagSize);
        byte[] plain = new byte[cipher.Length];
        try
        {
            using var aes = new AesGcm(DeriveKey(passphrase, salt.ToArray()), KeyExportContainer.TagSize);
            aes.Decrypt(nonce, cipher, tag, plain, KeyExportContainer.Magic);
        }
        catch (AuthenticationTagMismatchException)
        {
            return new(KeyImportFailureKind.AuthenticationFailed, null);
        }
        KeyExportPayload? payload;
        try
        {
            payload = JsonConvert.DeserializeObject<KeyExportPayload>(Encoding.UTF8.GetString(plain));
        }
        catch (JsonException)
        {
            payload = null;
        }
        if (payload is null)
            return new(KeyImportFailureKind.MalformedPayload, null);
        if (payload.ExpiresAt is { } expires && expires < now)
            return new(KeyImportFailureKind.Expired, null);
        if (payload.CreatedAt > now.AddMinutes(5))
            return new(KeyImportFailureKind.CreatedInFuture, null);
        return new(KeyImportFailureKind.None, payload);
    }

    private static byte[] DeriveKey(string passphrase, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(passphrase ?? string.Empty, salt, Iterations, HashAlgorithmName.SHA256, 32);
}
