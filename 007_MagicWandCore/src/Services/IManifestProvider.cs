/*
 * Fetches the main update manifest, or a differential manifest from a given URL; either call may
 * return null.
 */
using MagicWand.Core.Models;

namespace MagicWand.Core.Services;

public interface IManifestProvider
{
	Task<UpdateManifest?> GetManifestAsync( CancellationToken ct = default );
	Task<DifferentialManifest?> GetDifferentialManifestAsync( string url, CancellationToken ct = default );
}
