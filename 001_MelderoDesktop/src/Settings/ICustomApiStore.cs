namespace Meldero.Desktop.Settings;

/// <summary>Carrier for <c>customApis.json</c> in the user data folder (MT_API_LEAN_FIXES.md §2.2):
/// GET/POST-only bearing-the-value profile records (5j-ii; GET-only documents deserialise with
/// <c>method: Get</c>); header name, auth type, and first-use consent state.</summary>
public interface ICustomApiStore
{
    /// <summary>
    /// Profiles as held in customApis.json; GET-only records come back with method Get.
    /// </summary>
    IReadOnlyList<CustomApiProfile> GetAll();
    /// <summary>
    /// Null when no profile has that id.
    /// </summary>
    CustomApiProfile? Get(string id);

    /// <summary>Adds the record (store-assigned id overrides the argument's) and saves.</summary>
    CustomApiProfile Add(CustomApiProfile profile);

    /// <returns>Whether the record existed.</returns>
    bool Update(CustomApiProfile profile);

    /// <returns>Whether the record existed.</returns>
    bool Delete(string id);
}
