using CommunityToolkit.Mvvm.ComponentModel;
using Meldero.Engine.Connectors.Llm;

namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>
/// One message of the AI panel's chat. A user or assistant message is a turn of the conversation
/// sent with the next request; a system message is the panel's own note (a provider's error, a
/// stopped reply, Church's message on a reply that does not validate) and is never sent.
/// </summary>
public sealed partial class AiChatMessage(LlmRole role, string text) : ObservableObject
{
    public LlmRole Role { get; } = role;

    /// <summary>Grows while an assistant reply streams in.</summary>
    [ObservableProperty]
    private string _text = text;

    public bool IsUser => Role == LlmRole.User;

    public bool IsAssistant => Role == LlmRole.Assistant;
}
