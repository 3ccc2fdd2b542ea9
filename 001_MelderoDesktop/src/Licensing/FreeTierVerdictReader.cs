// STAND-IN: this build has no licence or store host, so there is nothing to reconcile against.
// This reader stands in for that host and always answers the free tier; nothing in a run can
// change its answer.
namespace Meldero.Desktop.Licensing;

/// <summary>Stand-in for the licence/store host: always the free tier.</summary>
public sealed class FreeTierVerdictReader : ILicenseVerdictReader
{
    public Task<LicenseVerdict> ReadAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(new LicenseVerdict(LicenseTier.Free));
    }
}
