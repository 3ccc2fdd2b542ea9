using System;
using System.Collections.Generic;

namespace Meldero.Engine.Connectors.Llm
{
    /// <summary>
    /// Maps an abstract <see cref="LlmEffort"/> into a concrete model id + reasoning knob
    /// per provider. Consumers above this layer never see model ids or vendor-named
    /// thinking parameters.
    ///
    /// The ladder is Low > Medium > High > Epic; Epic pins the strongest model with the
    /// highest reasoning level.
    ///
    /// Any provider/effort cell can be rebound via <see cref="WithOverrides"/>.
    /// <see cref="Default"/> is the built-in ladder that an unparseable override leaves untouched.
    /// </summary>
    [Meldero.Build.ReactorObfuscation(Exclude = true)]
    public sealed class LlmModelCatalog
    {
        /// <summary>
        /// Outer keys compare ordinally, so provider ids are case-sensitive; each inner ladder maps
        /// an effort to its tier and may lack some efforts.
        /// </summary>
        private readonly IReadOnlyDictionary<string, IReadOnlyDictionary<LlmEffort, LlmModelTier>> _tiers;

        private LlmModelCatalog(IReadOnlyDictionary<string, IReadOnlyDictionary<LlmEffort, LlmModelTier>> tiers)
        {
            _tiers = tiers;
        }

        /// <summary>
        /// The cast relies on the keys view of the underlying dictionary also being a read-only
        /// collection, which holds for the Dictionary instances built in this class.
        /// </summary>
        public IReadOnlyCollection<string> ProviderIds => (IReadOnlyCollection<string>)(object)_tiers.Keys;

        /// <summary>
        /// Returns the model tier for a provider+effort pair, or null when the provider
        /// is unknown or the pair isn't configured.
        /// </summary>
        public LlmModelTier Resolve(string providerId, LlmEffort effort)
        {
            // An empty or null provider id yields null rather than throwing, the same as an
            // unknown provider.
            if (string.IsNullOrEmpty(providerId))
            {
                return null;
            }
            if (!_tiers.TryGetValue(providerId, out IReadOnlyDictionary<LlmEffort, LlmModelTier> ladder))
            {
                return null;
            }
            return ladder.TryGetValue(effort, out LlmModelTier tier) ? tier : null;
        }

        /// <summary>
        /// Returns a copy with the provided overrides applied. Each key is <c>provider:effort</c>
        /// (e.g. <c>llm.anthropic:low</c>); the value is the model id, optionally suffixed
        /// with <c>|reasoningEffort</c> to also pin the thinking level
        /// (e.g. <c>claude-sonnet-5|max</c>, <c>gpt-5.2|high</c>). Unparseable keys are ignored
        /// so a bad config entry can never knock the agent off its defaults.
        /// </summary>
        public LlmModelCatalog WithOverrides(IReadOnlyDictionary<string, string> overrides)
        {
            // With nothing to apply, the same instance is returned instead of a copy.
            if (overrides == null || overrides.Count == 0)
            {
                return this;
            }

            // Each ladder is copied so overrides never mutate the ladders of this instance or of
            // Default.
            var merged = new Dictionary<string, IReadOnlyDictionary<LlmEffort, LlmModelTier>>(StringComparer.Ordinal);
            foreach ((string providerId, IReadOnlyDictionary<LlmEffort, LlmModelTier> ladder) in _tiers)
            {
                merged[providerId] = new Dictionary<LlmEffort, LlmModelTier>(ladder);
            }

            foreach ((string key, string value) in overrides)
            {
                if (!TryParseOverrideKey(key, out string providerId, out LlmEffort effort))
                {
                    continue;
                }
                // A blank value is skipped, leaving the existing tier for that cell in place.
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }
                // An override naming an unknown provider starts a new, partial ladder holding only
                // the efforts overridden.
                if (!merged.TryGetValue(providerId, out IReadOnlyDictionary<LlmEffort, LlmModelTier> ladder))
                {
                    ladder = new Dictionary<LlmEffort, LlmModelTier>();
                    merged[providerId] = ladder;
                }

                // Only the first '|' splits the value: "gpt-5.2|high" gives model "gpt-5.2" and
                // reasoning "high"; "m|a|b" gives reasoning "a|b". A trailing '|' gives an empty,
                // non-null reasoning string.
                int separator = value.IndexOf('|');
                string model = (separator < 0 ? value : value.Substring(0, separator)).Trim();
                string reasoningEffort = separator < 0 ? null : value.Substring(separator + 1).Trim();
                // A value such as "|max" has no model and is ignored.
                if (model.Length == 0)
                {
                    continue;
                }
                ((Dictionary<LlmEffort, LlmModelTier>)(object)ladder)[effort] = new LlmModelTier(
                    model,
                    reasoningEffort);
            }

            var finalized = new Dictionary<string, IReadOnlyDictionary<LlmEffort, LlmModelTier>>(StringComparer.Ordinal);
            foreach ((string providerId, IReadOnlyDictionary<LlmEffort, LlmModelTier> ladder) in merged)
            {
                finalized[providerId] = ladder;
            }
            return new LlmModelCatalog(finalized);
        }

        private static bool TryParseOverrideKey(string key, out string providerId, out LlmEffort effort)
        {
            providerId = string.Empty;
            effort = LlmEffort.Low;
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            // The last colon splits the key, so a provider id may itself contain colons:
            // "a:b:high" gives provider "a:b".
            int colon = key.LastIndexOf(':');
            // Rejects a key with no colon, a leading colon, or nothing after the colon.
            if (colon <= 0 || colon == key.Length - 1)
            {
                return false;
            }

            providerId = key.Substring(0, colon).Trim();
            if (providerId.Length == 0)
            {
                return false;
            }

            string effortName = key.Substring(colon + 1).Trim();
            // Effort names match case-insensitively. Enum.TryParse also accepts numeric strings,
            // so "llm.qwen:2" parses as well.
            return Enum.TryParse(effortName, ignoreCase: true, out effort);
        }

        /// <summary>
        /// Built once and shared; WithOverrides returns new instances and never changes this one.
        /// </summary>
        public static LlmModelCatalog Default { get; } = new LlmModelCatalog(
            new Dictionary<string, IReadOnlyDictionary<LlmEffort, LlmModelTier>>(StringComparer.Ordinal)
            {
                ["llm.anthropic"] = new Dictionary<LlmEffort, LlmModelTier>
                {
                    [LlmEffort.Low] = new LlmModelTier("claude-haiku-4-5", null),
                    [LlmEffort.Medium] = new LlmModelTier("claude-sonnet-5", null),
                    [LlmEffort.High] = new LlmModelTier("claude-opus-5", null),
                    [LlmEffort.Epic] = new LlmModelTier("claude-opus-5", "max"),
                },
                ["llm.openai"] = new Dictionary<LlmEffort, LlmModelTier>
                {
                    [LlmEffort.Low] = new LlmModelTier("gpt-5.4-mini", null),
                    [LlmEffort.Medium] = new LlmModelTier("gpt-5.6-luna", null),
                    [LlmEffort.High] = new LlmModelTier("gpt-5.6-terra", null),
                    [LlmEffort.Epic] = new LlmModelTier("gpt-5.6-terra", "xhigh"),
                },
                ["llm.deepseek"] = new Dictionary<LlmEffort, LlmModelTier>
                {
                    [LlmEffort.Low] = new LlmModelTier("deepseek-v4-flash", "none"),
                    [LlmEffort.Medium] = new LlmModelTier("deepseek-v4-flash", null),
                    [LlmEffort.High] = new LlmModelTier("deepseek-v4-pro", null),
                    [LlmEffort.Epic] = new LlmModelTier("deepseek-v4-pro", "max"),
                },
                ["llm.qwen"] = new Dictionary<LlmEffort, LlmModelTier>
                {
                    [LlmEffort.Low] = new LlmModelTier("qwen3.7-flash", null),
                    [LlmEffort.Medium] = new LlmModelTier("qwen3.7-plus", null),
                    [LlmEffort.High] = new LlmModelTier("qwen3.7-max", null),
                    [LlmEffort.Epic] = new LlmModelTier("qwen3.7-max", "xhigh"),
                },
            });
    }
}
