namespace Meldero.Desktop.Settings;

/// <summary>5i-ii: the auth payload's wire labels (MT_API_LEAN_FIXES.md §2.3): <c>castid://custom-api/...</c> <c>application</c> attribute).</summary>
[Meldero.Build.ReactorObfuscation(Exclude = true)]
public enum CustomApiAuth
{
    /// <summary>
    /// These member names are the wire labels, so renaming one breaks stored payloads.
    /// </summary>
    None,
    ApiKey,
    Bearer,
}

/// <summary>5j-ii: HTTP card-transport method (HTTP_CARD_TRANSPORTS.md §2.3.2); GET and POST only in 5j-i.</summary>
[Meldero.Build.ReactorObfuscation(Exclude = true)]
public enum CustomApiMethod
{
    Get,
    Post,
}
