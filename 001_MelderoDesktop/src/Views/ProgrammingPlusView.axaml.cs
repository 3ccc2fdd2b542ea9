using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Meldero.Desktop.ViewModels.Programming;
using Meldero.Engine.Connectors.Llm;
using CommunityToolkit.Mvvm.Messaging;

namespace Meldero.Desktop.Views;

/// <summary>
/// Programming+ — IDE with an AI panel that collapses to a 44px strip.
/// </summary>
public partial class ProgrammingPlusView : UserControl
{
    public ProgrammingPlusView()
    {
        InitializeComponent();
        // AI panel input sends on Enter.
        var aiInput = this.FindControl<TextBox>("PART_AiInput");
        if (aiInput != null)
            aiInput.KeyDown += OnInputKeyDown;
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    /// <summary>A key set in Settings → Connectors counts when the panel shows again.</summary>
    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        if (DataContext is ProgrammingPlusViewModel vm)
            _ = vm.AiPanel.FindProviderAsync();
    }

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (DataContext is not ProgrammingPlusViewModel vm) return;
        // Copies the box text straight into Input before sending, so the request uses what is on
        // screen.
        if (sender is TextBox tb) vm.AiPanel.Input = tb.Text ?? string.Empty;
        if (!vm.AiPanel.IsStreaming)
            _ = vm.AiPanel.SendAsync();
        // Enter is consumed even while streaming, so it never reaches other handlers.
        e.Handled = true;
    }
}
