namespace Meldero.Engine.Tape.Persistence;

/// <summary>Persistence-layer knobs. Backs <c>--capture-live=</c> and sidecar tuning when the CLI isn't the driver.</summary>
public sealed class TapePersistenceOptions
{
    /// <summary>
    /// This instance is shared, so its init-only properties make it effectively immutable.
    /// </summary>
    public static TapePersistenceOptions Default { get; } = new();

    /// <summary>Kick a background SHA-256 sidecar refresh at most every N appended records (design decision #4). Default 100.</summary>
    public int SidecarUpdateInterval { get; init; } = DefaultSidecarUpdateInterval;

    /// <summary>
    /// For example, with 250 appended records and the default of 100, a refresh is kicked at most
    /// twice.
    /// </summary>
    public const int DefaultSidecarUpdateInterval = 100;

    /// <summary>Whether the writer maintains a .cast.sha256 sidecar after close. Default true (spec).</summary>
    public bool SidecarEnabled { get; init; } = true;
}
