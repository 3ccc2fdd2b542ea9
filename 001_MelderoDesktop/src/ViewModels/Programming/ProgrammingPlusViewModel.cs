using CommunityToolkit.Mvvm.Input;
using Meldero.Engine.Connectors.Registry;
using Meldero.Desktop.Library;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Language.Church;

namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>
/// Programming+: Programming mode (its view is hosted with this same data context) with the AI
/// panel beside it, whose generated program can be explained, put into the editor and run, or
/// saved to the library.
/// </summary>
public sealed partial class ProgrammingPlusViewModel : ProgrammingViewModel
{
    public ProgrammingPlusViewModel(IConnectorRegistry? connectors, IConnectorContext? connectorContext = null,
        IStringProvider? strings = null, Action? openSettings = null, ILibraryService? library = null, ISecretStore? secrets = null)
        : base(connectors, connectorContext, strings, openSettings, library)
    {
        AiPanel = new AiPanelViewModel(connectors, Runner, this, secrets);
    }

    public AiPanelViewModel AiPanel { get; }

    [RelayCommand]
    private Task Explain() => AiPanel.ExplainAsync();

    /// <summary>Puts the generated program into the editor and runs it with the recorder's test inputs.</summary>
    [RelayCommand]
    private async Task InsertAndRun()
    {
        if (AiPanel.GeneratedSource is not { } source)
            return;
        Listing.Text = source;
        SelectProgramsCommand.Execute(null);
        ShowRecorderCommand.Execute(null);
        await Recorder.RunTestCommand.ExecuteAsync(null);
    }

    /// <summary>Opens Save to Library for the generated program.</summary>
    [RelayCommand(CanExecute = nameof(CanSaveGeneration))]
    private void SaveGeneration()
    {
        if (AiPanel.GeneratedSource is { } source)
            Library!.OpenSave((CatenaSequenceFile)Runner.Church.EmitToObject(Runner.Parse(source), new EmitOptions()));
    }

    private bool CanSaveGeneration() => HasLibrary();
}
