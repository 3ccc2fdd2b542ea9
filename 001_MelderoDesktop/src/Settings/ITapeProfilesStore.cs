/*
 * Contract for the tape profile list: create, edit, duplicate, reorder and replace profiles, with
 * one marked as default.
 */
namespace Meldero.Desktop.Settings;

public interface ITapeProfilesStore
{
    IReadOnlyList<TapeProfile> GetAll();
    TapeProfile GetDefault();
    TapeProfile Add(TapeProfile profile);
    bool Update(TapeProfile profile);
    bool Delete(string id);
    /// <summary>
    /// Duplicate's result is nullable and may yield no profile, unlike GetDefault, whose return
    /// type is non-nullable.
    /// </summary>
    TapeProfile? Duplicate(string id);
    bool SetDefault(string id);
    void Reorder(IReadOnlyList<string> orderedIds);
    void ReplaceAll(IReadOnlyList<TapeProfile> profiles);
}

[Meldero.Build.ReactorObfuscation(Exclude = true)]
public enum TapeRateSource
{
    Auto,
    Manual,
    /// <summary>The rate of the program's rate provider, as Auto.</summary>
    Global,
}
