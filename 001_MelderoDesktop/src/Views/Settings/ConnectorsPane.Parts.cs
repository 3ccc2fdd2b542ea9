/*
 * Builds in code the card for one LLM provider, sends clicks on named buttons to the settings view
 * model or its open custom API editor, and provides the property infos through which the editor's
 * compiled bindings reach CustomApiEditorViewModel. The card's bindings name LlmProviderRow
 * properties and bind no source, so they resolve against whatever row the card gets as its
 * DataContext. OnPartClick depends on two things: the routed event's Source must be a Button with
 * a Name, and the pane's DataContext must be a SettingsWindowViewModel. If either is missing, the
 * click does nothing. XamlIlHelpers casts each object it receives to the editor view model before
 * reading or writing it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Meldero.Desktop.SecretStores;
using Meldero.Desktop.Settings;
using Meldero.Desktop.ViewModels.Settings;

namespace Meldero.Desktop.Views.Settings;

/// <summary>The pane's parts that its builders name but do not bind: the LLM provider row, the
/// property infos of the editor, and the PART_ buttons' actions.</summary>
public partial class ConnectorsPane
{
    /// <summary>One LLM provider: name and model tiers, key status, a key entry with Set and Remove.</summary>
    private static Control CreateLlmProviderRow(IServiceProvider serviceProvider)
    {
        // Every binding below is by property name with no source, so this card shows data only
        // once an LlmProviderRow reaches it as DataContext.
        var card = new Border();
        card.Classes.Add("conn-card");
        // The "*" column gives the titles all remaining width, and "Auto" sizes the badge to its
        // text. The second row holds the key entry.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto"), RowSpacing = 10 };
        card.Child = grid;

        var titles = new StackPanel();
        var name = new TextBlock();
        name.Classes.Add("conn-name");
        name.Bind(TextBlock.TextProperty, new Binding(nameof(LlmProviderRow.DisplayName)));
        titles.Children.Add(name);
        var tiers = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        tiers.Classes.Add("conn-url");
        tiers.Bind(TextBlock.TextProperty, new Binding(nameof(LlmProviderRow.Tiers)));
        titles.Children.Add(tiers);
        grid.Children.Add(titles);

        var badge = new Border { VerticalAlignment = VerticalAlignment.Center };
        badge.Classes.Add("conn-badge");
        // The "warn" class is present exactly while IsKeySet is false, because BoolConverters.Not
        // inverts the bound value.
        badge.BindClass("warn", new Binding(nameof(LlmProviderRow.IsKeySet)) { Converter = Avalonia.Data.Converters.BoolConverters.Not }, null!);
        var badgeText = new TextBlock();
        badgeText.Bind(TextBlock.TextProperty, new Binding(nameof(LlmProviderRow.KeyStatus)));
        badge.Child = badgeText;
        Grid.SetColumn(badge, 1);
        grid.Children.Add(badge);

        var keyRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Row 1 with a span of two columns places the key controls under both the titles and the
        // badge.
        Grid.SetRow(keyRow, 1);
        Grid.SetColumnSpan(keyRow, 2);
        // The typed key is masked on screen, and the two-way binding below still writes it into
        // the row's KeyEntry.
        var entry = new TextBox { PasswordChar = '•', MinWidth = 260 };
        entry.Classes.Add("cinp");
        SetLocalized(entry, TextBox.PlaceholderTextProperty, "settings.connectors.llm.keyPlaceholder", serviceProvider);
        entry.Bind(TextBox.TextProperty, new Binding(nameof(LlmProviderRow.KeyEntry)) { Mode = BindingMode.TwoWay });
        keyRow.Children.Add(entry);
        var set = new Button();
        set.Classes.Add("cbtn-primary");
        SetLocalized(set, ContentControl.ContentProperty, "settings.connectors.llm.setKey", serviceProvider);
        set.Bind(Button.CommandProperty, new Binding(nameof(LlmProviderRow.SetKeyCommand)));
        keyRow.Children.Add(set);
        var clear = new Button();
        clear.Classes.Add("cbtn-ghost");
        SetLocalized(clear, ContentControl.ContentProperty, "settings.connectors.llm.clearKey", serviceProvider);
        clear.Bind(Button.CommandProperty, new Binding(nameof(LlmProviderRow.ClearKeyCommand)));
        // Remove is visible only while a key is set, so IsKeySet drives both this button and the
        // badge's warn class.
        clear.Bind(IsVisibleProperty, new Binding(nameof(LlmProviderRow.IsKeySet)));
        keyRow.Children.Add(clear);
        grid.Children.Add(keyRow);
        return card;
    }

    /// <summary>The PART_ buttons of the editor, its function rows and the key transfer.</summary>
    private async void OnPartClick(object? sender, RoutedEventArgs e)
    {
        // A click whose source is not a named Button, or that arrives while the DataContext is
        // some other type, returns with no effect.
        if (e.Source is not Button { Name: { } name } button || DataContext is not SettingsWindowViewModel vm)
            return;
        switch (name)
        {
            case "PART_EditorAddFunction":
                vm.Editor?.AddFunction();
                break;
            // Every function row's remove button has the same name, so the row comes from the
            // clicked button's own DataContext. If that is not a row view model, no case matches.
            case "PART_EditorRemoveFunction" when button.DataContext is CustomApiFunctionRowViewModel row:
                vm.Editor?.RemoveFunction(row);
                break;
            // Test runs only while an editor is open. With Editor null this case is skipped
            // entirely.
            case "PART_EditorTest" when vm.Editor is { } editor:
                await editor.TestAsync();
                break;
            case "PART_EditorCancel":
                vm.CancelEditor();
                break;
            case "PART_EditorSave":
                await vm.SaveEditorAsync();
                break;
            // The when clause covers both names, so export and import each need the pane to sit
            // inside a Window. The view model builds the export form with a picker and clipboard
            // owned by that window before the dialog opens modally.
            case "PART_ExportKeys" or "PART_ImportKeys" when TopLevel.GetTopLevel(this) is Window owner:
                var window = new KeyExportWindow(vm, await vm.CreateKeyExportAsync(new AvaloniaKeyFilePicker(owner), new AvaloniaKeyClipboard(owner)));
                await window.ShowDialog(owner);
                break;
        }
    }

    /// <summary>The property infos the editor's compiled bindings read (and write, for the fields).</summary>
    private static class XamlIlHelpers
    {
        /// <summary>
        /// Wraps a typed getter and an optional setter in a ClrPropertyInfo. The boxed target is
        /// cast to the editor view model and the boxed value to TValue. Without a setter, the info
        /// offers no write path.
        /// </summary>
        private static IPropertyInfo Info<TValue>(string name, Func<CustomApiEditorViewModel, TValue> get, Action<CustomApiEditorViewModel, TValue>? set = null)
            => new ClrPropertyInfo(name, o => get((CustomApiEditorViewModel)o),
                set is null ? null : (o, v) => set((CustomApiEditorViewModel)o, (TValue)v!), typeof(TValue));

        public static IPropertyInfo CustomApiEditorHeaderTextInfo() => Info(nameof(CustomApiEditorViewModel.HeaderText), e => e.HeaderText);
        /// <summary>
        /// Only the four text fields (Name, BaseUrl, KeyHeader and KeyEntry) get setters, and each
        /// one stores a null from the binding as an empty string.
        /// </summary>
        public static IPropertyInfo CustomApiEditorNameInfo() => Info(nameof(CustomApiEditorViewModel.Name), e => e.Name, (e, v) => e.Name = v ?? string.Empty);
        /// <summary>
        /// This info and all the others without a setter are read-only to the bindings, including
        /// the commands, flags, Functions and test results.
        /// </summary>
        public static IPropertyInfo CustomApiEditorAuthInfo() => Info(nameof(CustomApiEditorViewModel.Auth), e => e.Auth);
        public static IPropertyInfo CustomApiEditorSetAuthCommandInfo() => Info(nameof(CustomApiEditorViewModel.SetAuthCommand), e => e.SetAuthCommand);
        public static IPropertyInfo CustomApiEditorBaseUrlInfo() => Info(nameof(CustomApiEditorViewModel.BaseUrl), e => e.BaseUrl, (e, v) => e.BaseUrl = v ?? string.Empty);
        public static IPropertyInfo CustomApiEditorShowsAuthFieldsInfo() => Info(nameof(CustomApiEditorViewModel.ShowsAuthFields), e => e.ShowsAuthFields);
        public static IPropertyInfo CustomApiEditorShowsKeyHeaderInfo() => Info(nameof(CustomApiEditorViewModel.ShowsKeyHeader), e => e.ShowsKeyHeader);
        public static IPropertyInfo CustomApiEditorKeyHeaderInfo() => Info(nameof(CustomApiEditorViewModel.KeyHeader), e => e.KeyHeader, (e, v) => e.KeyHeader = v ?? string.Empty);
        public static IPropertyInfo CustomApiEditorKeyEntryInfo() => Info(nameof(CustomApiEditorViewModel.KeyEntry), e => e.KeyEntry, (e, v) => e.KeyEntry = v ?? string.Empty);
        public static IPropertyInfo CustomApiEditorMaskedKeyInfo() => Info(nameof(CustomApiEditorViewModel.MaskedKey), e => e.MaskedKey);
        public static IPropertyInfo CustomApiEditorMethodInfo() => Info(nameof(CustomApiEditorViewModel.Method), e => e.Method);
        public static IPropertyInfo CustomApiEditorSetMethodCommandInfo() => Info(nameof(CustomApiEditorViewModel.SetMethodCommand), e => e.SetMethodCommand);
        public static IPropertyInfo CustomApiEditorFunctionsInfo() => Info(nameof(CustomApiEditorViewModel.Functions), e => e.Functions);
        public static IPropertyInfo CustomApiEditorTestDescriptionInfo() => Info(nameof(CustomApiEditorViewModel.TestDescription), e => e.TestDescription);
        public static IPropertyInfo CustomApiEditorTestErrorInfo() => Info(nameof(CustomApiEditorViewModel.TestError), e => e.TestError);
        public static IPropertyInfo CustomApiEditorTestResultInfo() => Info(nameof(CustomApiEditorViewModel.TestResult), e => e.TestResult);
    }
}
