using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Localisation;
using Meldero.Engine.Connectors.Llm;
using Meldero.Engine.Connectors.Registry;
using Meldero.Language.Church.Ast;

namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>
/// Programming+'s AI panel: a chat with the first LLM provider the connectors registered that has
/// a key, at the effort's model of <see cref="LlmModelCatalog"/>, with <see cref="AiSystemPrompt"/>
/// as the system prompt. Replies stream in; a finished reply is parsed and validated by Church and
/// shows as preview blocks, or Church's message when it does not validate.
/// </summary>
public sealed partial class AiPanelViewModel : ObservableObject
{
    private readonly IConnectorRegistry? _connectors;
    private readonly ISecretStore? _secrets;
    private readonly CatenaProgramRunner _runner;
    private readonly IBlockActions _blockActions;
    private ILlmProvider? _provider;
    private CancellationTokenSource? _streaming;

    /// <param name="secrets">
    /// Where the providers' keys are kept (secret "provider id.apikey"). With none, as long as the
    /// program has no secret store, every registered provider counts as set.
    /// </param>
    public AiPanelViewModel(IConnectorRegistry? connectors, CatenaProgramRunner runner, IBlockActions blockActions,
        ISecretStore? secrets = null)
    {
        _connectors = connectors;
        _runner = runner;
        _blockActions = blockActions;
        _secrets = secrets;
        _ = FindProviderAsync();
    }

    [ObservableProperty]
    private bool _isExpanded = true;

    [ObservableProperty]
    private bool _hasProvider;

    [ObservableProperty]
    private LlmEffort _effort;

    [ObservableProperty]
    private string _input = string.Empty;

    [ObservableProperty]
    private bool _isStreaming;

    public ObservableCollection<AiChatMessage> Messages { get; } = new();

    // -- The generated program ------------------------------------------------

    [ObservableProperty]
    private bool _hasGeneration;

    [ObservableProperty]
    private string _previewName = string.Empty;

    public ObservableCollection<BlockNodeViewModel> PreviewBlocks { get; } = new();

    /// <summary>The Church source of the generated program, once it validated.</summary>
    public string? GeneratedSource { get; private set; }

    [RelayCommand]
    private void ToggleExpanded() => IsExpanded = !IsExpanded;

    [RelayCommand]
    private void SetEffort(LlmEffort effort) => Effort = effort;

    [RelayCommand]
    private Task Send() => SendAsync();

    [RelayCommand]
    private void Stop() => _streaming?.Cancel();

    /// <summary>Sends the input as the next turn; the reply's program shows as preview blocks.</summary>
    public async Task SendAsync()
    {
        var text = Input.Trim();
        if (text.Length == 0 || IsStreaming)
            return;
        Input = string.Empty;
        await AskAsync(text, expectProgram: true);
    }

    /// <summary>Asks for an explanation of the generated program; the reply stays in the chat.</summary>
    public Task ExplainAsync()
        => GeneratedSource is null || IsStreaming ? Task.CompletedTask
            : AskAsync(Loc.Get("programming.plus.explain.request", GeneratedSource.TrimEnd('\n')), expectProgram: false);

    private async Task AskAsync(string text, bool expectProgram)
    {
        await FindProviderAsync();
        if (_provider is null || LlmModelCatalog.Default.Resolve(_provider.ProviderId, Effort) is not { } tier)
            return;
        var history = Messages.Where(m => m.Role != LlmRole.System).Select(m => new LlmMessage(m.Role, m.Text)).ToList();
        history.Add(new LlmMessage(LlmRole.User, text));
        Messages.Add(new AiChatMessage(LlmRole.User, text));
        var reply = new AiChatMessage(LlmRole.Assistant, string.Empty);
        Messages.Add(reply);
        if (expectProgram)
            ClearGeneration();

        var request = new LlmRequest(tier.Model, history) { System = AiSystemPrompt.Text, ReasoningEffort = tier.ReasoningEffort };
        using var cts = _streaming = new CancellationTokenSource();
        IsStreaming = true;
        var received = new StringBuilder();
        try
        {
            await foreach (var chunk in _provider.StreamAsync(request, cts.Token))
            {
                received.Append(chunk.TextDelta);
                reply.Text = received.ToString();
            }
        }
        catch (OperationCanceledException)
        {
            Note(Loc.Get("programming.run.stopped"));
            return;
        }
        catch (Exception e)
        {
            if (received.Length == 0)
                Messages.Remove(reply);
            Note(Loc.Get("programming.plus.providerError", _provider.ProviderId, e.Message));
            return;
        }
        finally
        {
            _streaming = null;
            IsStreaming = false;
        }

        if (expectProgram)
            ShowGeneration(received.ToString());
    }

    /// <summary>The reply's program (the first fenced block, if the reply has one) through Church's parse and validation.</summary>
    private void ShowGeneration(string reply)
    {
        var source = reply.Trim();
        var fence = source.IndexOf("```", StringComparison.Ordinal);
        if (fence >= 0)
        {
            var start = source.IndexOf('\n', fence) + 1;
            var end = start > 0 ? source.IndexOf("```", start, StringComparison.Ordinal) : -1;
            source = start > 0 && end >= 0 ? source[start..end].Trim() : source;
        }

        var doc = _runner.Parse(source);
        if (_runner.FirstError(doc) is { } error)
        {
            Note(error.Message);
            return;
        }
        GeneratedSource = source + "\n";
        PreviewName = doc.SequenceName ?? Loc.Get("programming.header.untitled");
        foreach (var block in CatenaBlockBuilder.Build(doc, _blockActions))
            PreviewBlocks.Add(block);
        HasGeneration = true;
    }

    private void ClearGeneration()
    {
        HasGeneration = false;
        GeneratedSource = null;
        PreviewName = string.Empty;
        PreviewBlocks.Clear();
    }

    private void Note(string text) => Messages.Add(new AiChatMessage(LlmRole.System, text));

    /// <summary>The first registered provider that the catalog knows and whose key is set.</summary>
    public async Task FindProviderAsync()
    {
        _provider = null;
        foreach (var provider in _connectors?.Enumerate().OfType<ILlmProvider>() ?? [])
        {
            if (!LlmModelCatalog.Default.ProviderIds.Contains(provider.ProviderId))
                continue;
            if (_secrets is null || await _secrets.ReadAsync(provider.ProviderId + ".apikey", CancellationToken.None) is { Length: > 0 })
            {
                _provider = provider;
                break;
            }
        }
        HasProvider = _provider is not null;
    }
}
