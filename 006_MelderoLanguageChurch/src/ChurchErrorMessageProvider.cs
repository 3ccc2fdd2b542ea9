using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using Meldero.Engine.Leibniz;
using Newtonsoft.Json;

namespace Meldero.Language.Church;

/// <summary>
/// Error message provider for Meldero.Language.Church. Embeds one JSON
/// resource per supported language under <c>Resources/Errors/{lang}.json</c>; resolves
/// messages by walking the candidate-language chain (the requested culture's full name,
/// then its two-letter neutral tag, then <c>en</c>).
///
/// <para>Family fallback is folded in: when the exact diagnostic code is missing from the
/// catalog, the provider tries the canonical code registered for the code's numeric family
/// (<c>E1001</c> → <c>E1001-USE-BEFORE-ASSIGNMENT</c>). When that is missing too it defers
/// to the engine's fallback provider, if one was supplied.</para>
/// </summary>
public sealed class ChurchErrorMessageProvider
{
    /// <summary>
    /// English is the final catalog tried for every culture.
    /// </summary>
    private const string FallbackLanguage = "en";
    private const string ResourcePrefix = "Meldero.Language.Church.Resources.Errors.";
    private const string ResourceSuffix = ".json";

    /// <summary>
    /// This maps a bare numeric prefix to the canonical code tried after an exact lookup misses.
    /// W4001 here matches the code emitted for phrase ambiguity.
    /// </summary>
    private static readonly Dictionary<string, string> FamilyByNumeric = new(StringComparer.Ordinal)
    {
        ["E1001"] = "E1001-USE-BEFORE-ASSIGNMENT",
        ["E1002"] = "E1002-UNKNOWN-FUNCTION",
        ["E1003"] = "E1003-UNKNOWN-SEQUENCE",
        ["E1004"] = "E1004-MALFORMED-LITERAL",
        ["E1005"] = "E1005-RESERVED-KEYWORD",
        ["E2001"] = "E2001-CROSS-DOMAIN-COERCION",
        ["E2002"] = "E2002-NARROWING-WITHOUT-AS",
        ["E2003"] = "E2003-COMPLEX-TO-REAL-NONZERO-IMAG",
        ["E6001"] = "E6001-CIRCULAR-REFERENCE",
        ["E6002"] = "E6002-RULE-NOT-FOUND",
        ["E7001"] = "E7001-DIMENSION-MISMATCH",
        ["E7002"] = "E7002-UNIT-UNKNOWN",
        ["E7003"] = "E7003-CURRENCY-NO-RATE",
        ["E9003"] = "E9003-MALFORMED-IR",
        ["E4003"] = "E4003-CANCELLED",
        ["W4001"] = "W4001-PHRASE-AMBIGUOUS",
        ["W4002"] = "W4002-MODE-RESTRICTED",
        ["W4003"] = "W4003-UNIT-SHADOWED",
        ["W4004"] = "W4004-UNRESOLVED-SEQUENCE",
    };

    private readonly Assembly _assembly;
    private readonly IErrorMessageProvider? _engineFallback;
    /// <summary>
    /// Language keys are case-insensitive, so "en-us" and "en-US" share one cached bundle.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> _bundles
        = new(StringComparer.OrdinalIgnoreCase);

    public ChurchErrorMessageProvider(IErrorMessageProvider? engineFallback = null)
        : this(typeof(ChurchErrorMessageProvider).Assembly, engineFallback)
    {
    }

    public ChurchErrorMessageProvider(Assembly assembly, IErrorMessageProvider? engineFallback)
    {
        _assembly = assembly ?? throw new ArgumentNullException(nameof(assembly));
        _engineFallback = engineFallback;
    }

    public string Get(Diagnostic diagnostic, System.Globalization.CultureInfo? culture = null)
    {
        ArgumentNullException.ThrowIfNull(diagnostic);
        // The current UI culture is used when none is given, so results can vary by thread.
        culture ??= System.Globalization.CultureInfo.CurrentUICulture;

        // Exact diagnostic code first, then the family's canonical code.
        string? template = ResolveChurchTemplate(diagnostic.Code, culture);

        if (template is not null)
        {
            return Substitute(template, diagnostic.Slots, culture);
        }

        if (_engineFallback is not null)
        {
            // Slot values are boxed to object because the engine error takes an untyped slot
            // dictionary.
            var slots = diagnostic.Slots.ToDictionary(kv => kv.Key, kv => (object)kv.Value);
            var engineError = new EngineError(
                Code: diagnostic.Code,
                Severity: ErrorSeverity.Error,
                Slots: slots,
                Source: "church");
            return _engineFallback.Get(engineError, culture);
        }

        // With no template and no engine fallback, the raw code itself is returned as the message.
        return diagnostic.Code;
    }

    /// <summary>
    /// Walk the candidate codes and, for each, the candidate-language chain. Returns the
    /// first template found, or null when none of the candidate languages carry any of
    /// the codes.
    /// </summary>
    private string? ResolveChurchTemplate(string code, System.Globalization.CultureInfo culture)
    {
        // The code is the outer loop: an exact code in English takes precedence over the family
        // code in the requested language.
        foreach (var candidate in CandidateCodes(code))
        {
            foreach (var lang in CandidateLanguages(culture))
            {
                var bundle = GetBundle(lang);
                if (bundle.TryGetValue(candidate, out var template))
                {
                    return template;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The code itself, then the canonical code of its numeric family when that differs.
    /// Example: "E1001-OTHER" → "E1001-OTHER", "E1001-USE-BEFORE-ASSIGNMENT".
    /// </summary>
    private static IEnumerable<string> CandidateCodes(string code)
    {
        // A code without a dash, such as "E1001", is looked up as its own numeric family.
        yield return code;
        var dash = code.IndexOf('-');
        if (dash != 0)
        {
            var numeric = dash > 0 ? code[..dash] : code;
            // The canonical code itself is not yielded twice.
            if (FamilyByNumeric.TryGetValue(numeric, out var family) && !string.Equals(family, code, StringComparison.Ordinal))
            {
                yield return family;
            }
        }
    }

    private static IEnumerable<string> CandidateLanguages(System.Globalization.CultureInfo culture)
    {
        // The full culture name (e.g. "en-US") may have a per-region overlay; the two-letter
        // ISO language tag (e.g. "en") is the standard fallback. Final fall-through is English.
        if (!string.IsNullOrEmpty(culture.Name))
        {
            yield return culture.Name;
        }
        var neutral = culture.TwoLetterISOLanguageName;
        // For the invariant culture the name is empty, so only the neutral tag and then "en" are
        // tried.
        if (!string.IsNullOrEmpty(neutral) && !string.Equals(neutral, culture.Name, StringComparison.OrdinalIgnoreCase))
        {
            yield return neutral;
        }
        if (!string.Equals(neutral, FallbackLanguage, StringComparison.OrdinalIgnoreCase))
        {
            yield return FallbackLanguage;
        }
    }

    private IReadOnlyDictionary<string, string> GetBundle(string language)
    {
        // Under concurrent access, LoadBundle may run more than once for the same language, but
        // only one result is kept.
        return _bundles.GetOrAdd(language, LoadBundle);
    }

    private IReadOnlyDictionary<string, string> LoadBundle(string language)
    {
        string resourceName = ResourcePrefix + language + ResourceSuffix;
        using var stream = _assembly.GetManifestResourceStream(resourceName);
        // A language with no embedded resource caches an empty bundle, so the missing resource is
        // not probed again.
        if (stream is null)
        {
            return new Dictionary<string, string>(0);
        }
        using var reader = new StreamReader(stream);
        string json = reader.ReadToEnd();
        // JSON "null" deserializes to null, so it is replaced with an empty bundle.
        return JsonConvert.DeserializeObject<Dictionary<string, string>>(json)
               ?? new Dictionary<string, string>(0);
    }

    /// <summary>
    /// Apply {slot} substitution. Placeholders whose key the slot dictionary doesn't carry
    /// are left verbatim.
    /// </summary>
    private static string Substitute(
        string template,
        IReadOnlyDictionary<string, string> slots,
        System.Globalization.CultureInfo culture)
    {
        // With no slots or no brace, the template is returned as-is, so unmatched placeholders
        // stay verbatim here too.
        if (slots.Count == 0 || template.IndexOf('{') < 0)
        {
            return template;
        }

        var sb = new StringBuilder(template.Length + 16);
        int i = 0;
        while (i < template.Length)
        {
            char c = template[i];
            if (c == '{')
            {
                // An unclosed '{' has no later '}', so end is -1, the test fails, and the brace is
                // copied literally.
                int end = template.IndexOf('}', i + 1);
                if (end > i)
                {
                    // The key is the raw text between the braces, so "{ phrase }" does not match
                    // slot "phrase".
                    string key = template[(i + 1)..end];
                    if (slots.TryGetValue(key, out var value))
                    {
                        sb.Append(value);
                        i = end + 1;
                        continue;
                    }
                }
            }
            // When a key has no slot, only the '{' is emitted here and scanning resumes after it,
            // so the rest of the placeholder copies through unchanged.
            sb.Append(c);
            i++;
        }
        return sb.ToString();
    }
}
