/*
 * Loads and saves UpdatePreferences; LoadAsync's return type is declared non-nullable.
 */
using MagicWand.Core.Models;

namespace MagicWand.Core.Services;

public interface IUpdatePreferencesStore
{
	Task<UpdatePreferences> LoadAsync( CancellationToken ct = default );
	Task SaveAsync( UpdatePreferences preferences, CancellationToken ct = default );
}
