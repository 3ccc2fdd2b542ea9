using System;
using System.Collections.Generic;

namespace Meldero.Engine.Connectors.Llm
{
    [Meldero.Build.ReactorObfuscation(Exclude = true)]
    public sealed class LlmMessage
    {
        /// <summary>
        /// Content must not be null; an empty string is allowed.
        /// </summary>
        public LlmMessage(LlmRole role, string content)
        {
            Role = role;
            Content = content ?? throw new ArgumentNullException(nameof(content));
        }

        public LlmRole Role { get; }

        public string Content { get; }
    }

    /// <summary>
    /// Canonical request shape for an LLM invocation.
    /// </summary>
    [Meldero.Build.ReactorObfuscation(Exclude = true)]
    public sealed class LlmRequest
    {
        /// <summary>
        /// Model and messages must not be null; an empty message list is accepted here.
        /// </summary>
        public LlmRequest(string model, IReadOnlyList<LlmMessage> messages)
        {
            Model = model ?? throw new ArgumentNullException(nameof(model));
            Messages = messages ?? throw new ArgumentNullException(nameof(messages));
        }

        public string Model { get; }

        public IReadOnlyList<LlmMessage> Messages { get; }

        /// <summary>Optional system prompt.</summary>
        public string System { get; init; }

        /// <summary>Max output tokens; null when not set.</summary>
        public int? MaxTokens { get; init; }

        /// <summary>Sampling temperature; null when not set.</summary>
        public double? Temperature { get; init; }

        /// <summary>Vendor-native reasoning effort requested for this call; null when not set.</summary>
        public string ReasoningEffort { get; init; }
    }

    /// <summary>Aggregated completion; the terminal result of an invocation.</summary>
    [Meldero.Build.ReactorObfuscation(Exclude = true)]
    public sealed class LlmCompletion
    {
        /// <summary>
        /// Text must not be null; model and finish reason may be absent.
        /// </summary>
        public LlmCompletion(string text, string model = null, string finishReason = null)
        {
            Text = text ?? throw new ArgumentNullException(nameof(text));
            Model = model;
            FinishReason = finishReason;
        }

        public string Text { get; }

        public string Model { get; }

        public string FinishReason { get; }
    }

    /// <summary>Streaming delta surfaced during a streaming invocation.</summary>
    [Meldero.Build.ReactorObfuscation(Exclude = true)]
    public sealed class LlmStreamingChunk
    {
        /// <summary>
        /// A delta must not be null, so a final chunk with no text carries an empty string.
        /// </summary>
        public LlmStreamingChunk(string textDelta, bool isFinal = false)
        {
            TextDelta = textDelta ?? throw new ArgumentNullException(nameof(textDelta));
            IsFinal = isFinal;
        }

        public string TextDelta { get; }

        /// <summary>
        /// Marks the last chunk of a stream.
        /// </summary>
        public bool IsFinal { get; }
    }
}
