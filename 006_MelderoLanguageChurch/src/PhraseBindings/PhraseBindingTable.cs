/*
 * Maps phrases to bound identifiers through two case-insensitive dictionaries keyed by
 * whitespace-normalised phrase text: one is rebuilt by LoadJson, the other is filled by Register.
 * Forward and reverse lookups check the file map before the runtime map. Enumerate yields every
 * file entry, then each runtime entry whose key the file map lacks. Register marks a phrase
 * ambiguous when it conflicts with an existing binding, then raises BindingAdded.
 */
using Newtonsoft.Json;

namespace Meldero.Language.Church.PhraseBindings;

/// <summary>
/// Two-layer variable-name bindings (<c>BoundIdentifierLexicalRules.md</c> / <c>BoundIdentifiers.md</c>):
/// runtime registrations supplement the file layer, which wins on lookup; projection order is file ∪ (runtime ∖ file).
/// </summary>
public sealed class PhraseBindingTable : IPhraseBindings
{
    private readonly Dictionary<string, string> _file = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _runtime = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Register is the only writer, and keys are never removed once added.
    /// </summary>
    private readonly HashSet<string> _ambiguous = new(StringComparer.OrdinalIgnoreCase);

    public event EventHandler<PhraseBinding>? BindingAdded;

    public void Register(string phrase, string boundIdentifier)
    {
        ArgumentNullException.ThrowIfNull(phrase);
        ArgumentNullException.ThrowIfNull(boundIdentifier);
        // For example, "  Total   cost " becomes "Total cost", which matches "total cost" under
        // the ignore-case comparers.
        var key = Normalize(phrase);
        if (_runtime.TryGetValue(key, out var existing) && !string.Equals(existing, boundIdentifier, StringComparison.Ordinal))
            _ambiguous.Add(key);
        if (_file.TryGetValue(key, out var fileBinding) && !string.Equals(fileBinding, boundIdentifier, StringComparison.Ordinal))
            _ambiguous.Add(key);
        // The runtime entry is overwritten even when flagged ambiguous, but a file binding for the
        // same key still shadows it in TryResolve.
        _runtime[key] = boundIdentifier;
        // The event carries the phrase as passed, not the normalised key.
        BindingAdded?.Invoke(this, new PhraseBinding(phrase, boundIdentifier));
    }

    public bool TryResolve(string phrase, out string boundIdentifier)
    {
        ArgumentNullException.ThrowIfNull(phrase);
        var key = Normalize(phrase);
        if (_file.TryGetValue(key, out boundIdentifier!)) return true;
        if (_runtime.TryGetValue(key, out boundIdentifier!)) return true;
        // A miss yields an empty string rather than null.
        boundIdentifier = string.Empty;
        return false;
    }

    public bool IsAmbiguous(string phrase) => _ambiguous.Contains(Normalize(phrase));

    public IEnumerable<PhraseBinding> Enumerate()
    {
        foreach (var (phrase, bound) in _file)
            yield return new PhraseBinding(phrase, bound);
        foreach (var (phrase, bound) in _runtime)
        {
            // ContainsKey uses the file map's ignore-case comparer, so a runtime key differing
            // only in case is skipped.
            if (!_file.ContainsKey(phrase))
                yield return new PhraseBinding(phrase, bound);
        }
    }

    /// <summary>Deserialise a <c>phrase-bindings.json</c> array; unknown fields are ignored.</summary>
    public void LoadJson(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // Malformed JSON throws here, before Clear, leaving the previous file layer intact; a
        // literal null clears it.
        var list = JsonConvert.DeserializeObject<List<PhraseBindingDto>>(json) ?? new List<PhraseBindingDto>();
        _file.Clear();
        foreach (var dto in list)
        {
            // An explicit JSON null or blank value skips the entry; later duplicates of a phrase
            // overwrite earlier ones.
            if (string.IsNullOrWhiteSpace(dto.Phrase) || string.IsNullOrWhiteSpace(dto.BoundIdentifier))
                continue;
            _file[Normalize(dto.Phrase)] = dto.BoundIdentifier;
        }
    }

    public bool TryResolveIdentifier(string boundIdentifier, out string phrase)
    {
        ArgumentNullException.ThrowIfNull(boundIdentifier);
        // This is a linear scan with case-sensitive identifier matching; the first match in
        // dictionary order wins.
        foreach (var (key, bound) in _file)
        {
            if (string.Equals(bound, boundIdentifier, StringComparison.Ordinal))
            {
                phrase = DenormalizeDisplay(key);
                return true;
            }
        }
        foreach (var (key, bound) in _runtime)
        {
            if (string.Equals(bound, boundIdentifier, StringComparison.Ordinal))
            {
                phrase = DenormalizeDisplay(key);
                return true;
            }
        }
        phrase = string.Empty;
        return false;
    }

    /// <summary>
    /// A null separator splits on any whitespace, and RemoveEmptyEntries drops the gaps left by
    /// runs of it.
    /// </summary>
    private static string Normalize(string phrase)
    {
        // Match BindPhraseStatement.PhraseText: token values joined by single spaces.
        var tokens = phrase.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', tokens);
    }

    /// <summary>Keys are stored normalised; echo them back unchanged inside <c>{phrase text}</c>.</summary>
    private static string DenormalizeDisplay(string normalisedKey) => normalisedKey;

    private sealed class PhraseBindingDto
    {
        [JsonProperty("phrase")]
        public string Phrase { get; set; } = string.Empty;

        [JsonProperty("boundIdentifier")]
        public string BoundIdentifier { get; set; } = string.Empty;
    }
}
