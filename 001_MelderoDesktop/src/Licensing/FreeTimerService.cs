using System.Buffers.Binary;

namespace Meldero.Desktop.Licensing;

/// <summary>
/// The free-tier countdown: armed while a free-tier user is in a free-allowed mode, one
/// second a tick, persisted to a raw sidecar file; at zero it calls the exit hook with code 3.
/// </summary>
public sealed class FreeTimerService : IFreeTimerService
{
    public const int ExitCode = 3;
    private const int SecondsPerHour = 3600;

    /// <summary>The free tier's allowance. No document here names it; ten hours.</summary>
    public const int AllowanceSeconds = 10 * SecondsPerHour;

    private readonly string _sidecarPath;
    private readonly int _allowanceSeconds;
    private readonly Action<int> _exit;
    private readonly object _gate = new();
    private Timer? _ticker;

    public FreeTimerService(string sidecarPath, int allowanceSeconds, Action<int> exit)
    {
        _sidecarPath = sidecarPath;
        _allowanceSeconds = allowanceSeconds;
        _exit = exit;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(sidecarPath))!);
        ElapsedSeconds = File.Exists(sidecarPath) && new FileInfo(sidecarPath).Length >= sizeof(int)
            ? BinaryPrimitives.ReadInt32LittleEndian(File.ReadAllBytes(sidecarPath))
            : 0;
    }

    /// <summary>The sidecar's place, outside the user data folder.</summary>
    public static string DefaultSidecarPath
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            ".meldero-ft");

    public bool IsArmed => _ticker is not null;
    public int ElapsedSeconds { get; private set; }
    public event EventHandler<int>? WarningRaised;

    public void OnActiveModeChanged(bool modeIsPaidTier, LicenseVerdict verdict)
    {
        lock (_gate)
        {
            var arm = verdict?.Tier == LicenseTier.Free && !modeIsPaidTier;
            if (arm == IsArmed)
                return;
            if (!arm)
            {
                Disarm();
                return;
            }
            _ticker = new Timer(_ => Tick(), null, 1000, 1000);
        }
        if (ElapsedSeconds >= _allowanceSeconds)
            Expire();
    }

    private void Tick()
    {
        int remaining;
        lock (_gate)
        {
            if (!IsArmed)
                return;
            ElapsedSeconds++;
            var bytes = new byte[sizeof(int)];
            BinaryPrimitives.WriteInt32LittleEndian(bytes, ElapsedSeconds);
            File.WriteAllBytes(_sidecarPath, bytes);
            remaining = _allowanceSeconds - ElapsedSeconds;
        }
        if (remaining <= 0)
        {
            Expire();
            return;
        }
        // Whole minutes left, capped at 59 before the final hour; zero in its final minute.
        if (ElapsedSeconds % SecondsPerHour == 0)
            WarningRaised?.Invoke(this, Math.Min(59, (remaining - 1) / 60));
    }

    private void Expire()
    {
        lock (_gate)
            Disarm();
        _exit(ExitCode);
    }

    private void Disarm()
    {
        _ticker?.Dispose();
        _ticker = null;
    }

    public void Dispose()
    {
        lock (_gate)
            Disarm();
    }
}
