/*
 * Builds a dialog in code. Its upper half edits a KeyExportViewModel: provider choices, passphrase
 * with confirmation, optional expiry, re-export lock, save to file or copy to clipboard, and a
 * Status line. Its lower half imports a container through the SettingsWindowViewModel. The
 * window's DataContext is the export model, so every named binding here resolves against it,
 * including those inside the item template and the Entry helper. The import section binds nothing;
 * it reads its passphrase box when an import runs and writes the returned text straight into a
 * TextBlock. Small helpers create localized text blocks, masked two-way text boxes, and buttons
 * that await an async action when clicked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.SecretStores;
using Meldero.Desktop.ViewModels;
using Meldero.Desktop.ViewModels.Settings;

namespace Meldero.Desktop.Views.Settings;

/// <summary>Export My Keys (the <see cref="KeyExportViewModel"/> form) and, below it, the import of a
/// container made elsewhere.</summary>
public sealed class KeyExportWindow : Window
{
    public KeyExportWindow(SettingsWindowViewModel settings, KeyExportViewModel export)
    {
        // The title is read once through Loc.Get, while the page's texts go through LocBinding.
        Title = Loc.Get("settings.connectors.export.title");
        Width = 580;
        // Adds the settings style sheet to this window. The controls below only name style classes
        // such as cinp and set-h2, so their look comes from it.
        Styles.Add(new Avalonia.Markup.Xaml.Styling.StyleInclude(new Uri("avares://Meldero.Desktop/"))
        {
            Source = new Uri("avares://Meldero.Desktop/src/Views/Settings/SettingsStyles.axaml"),
        });
        // Width stays fixed at 580, and SizeToContent.Height lets the window's height follow the
        // page.
        SizeToContent = SizeToContent.Height;
        DataContext = export;
        var page = new StackPanel { Margin = new Thickness(24), Spacing = 12 };
        Content = new ScrollViewer { Content = page };

        page.Children.Add(Text("settings.connectors.export.title", "set-h2"));
        page.Children.Add(Text("settings.connectors.export.providers", "set-grp-h"));
        page.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(KeyExportViewModel.Providers)),
            ItemTemplate = new FuncDataTemplate<KeyExportProviderChoice>((_, _) =>
            {
                var box = new CheckBox();
                box.Bind(ContentControl.ContentProperty, new Binding(nameof(KeyExportProviderChoice.DisplayName)));
                box.Bind(Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding(nameof(KeyExportProviderChoice.IsSelected)) { Mode = BindingMode.TwoWay });
                box.Bind(IsEnabledProperty, new Binding(nameof(KeyExportProviderChoice.CanSelect)));
                var locked = Text("settings.connectors.export.locked", "set-row-ds");
                locked.VerticalAlignment = VerticalAlignment.Center;
                locked.Bind(IsVisibleProperty, new Binding(nameof(KeyExportProviderChoice.IsLocked)));
                return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { box, locked } };
            }),
        });

        page.Children.Add(Text("settings.connectors.export.passphrase", "set-row-nm"));
        page.Children.Add(Entry(nameof(KeyExportViewModel.Passphrase), "PART_Passphrase"));
        page.Children.Add(Text("settings.connectors.export.confirm", "set-row-nm"));
        page.Children.Add(Entry(nameof(KeyExportViewModel.ConfirmPassphrase), "PART_ConfirmPassphrase"));
        var warning = Text("settings.connectors.export.noPassphrase", "set-row-ds");
        // Whether the no-passphrase warning appears is left entirely to the view model's
        // ShowNoPassphraseWarning.
        warning.Bind(IsVisibleProperty, new Binding(nameof(KeyExportViewModel.ShowNoPassphraseWarning)));
        page.Children.Add(warning);

        var useExpiry = new CheckBox { [!ContentControl.ContentProperty] = LocBinding("settings.connectors.export.expires") };
        useExpiry.Bind(Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding(nameof(KeyExportViewModel.UseExpiry)) { Mode = BindingMode.TwoWay });
        var date = new DatePicker();
        date.Bind(DatePicker.SelectedDateProperty, new Binding(nameof(KeyExportViewModel.ExpiryDate)) { Mode = BindingMode.TwoWay });
        var time = new TimePicker();
        time.Bind(TimePicker.SelectedTimeProperty, new Binding(nameof(KeyExportViewModel.ExpiryTime)) { Mode = BindingMode.TwoWay });
        var when = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { date, time } };
        // While UseExpiry is false, the date and time pickers are disabled rather than hidden, and
        // their bound values stay in place.
        when.Bind(IsEnabledProperty, new Binding(nameof(KeyExportViewModel.UseExpiry)));
        page.Children.Add(new StackPanel { Spacing = 6, Children = { useExpiry, when } });

        var reExport = new CheckBox { [!ContentControl.ContentProperty] = LocBinding("settings.connectors.export.reExportLock") };
        reExport.Bind(Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding(nameof(KeyExportViewModel.DisableReExport)) { Mode = BindingMode.TwoWay });
        page.Children.Add(reExport);

        // Both buttons await methods of the same export model whose Status text is shown below the
        // buttons.
        var save = Action("settings.connectors.export.save", "cbtn-primary", () => export.ExportToFileAsync());
        var copy = Action("settings.connectors.export.copy", "cbtn-ghost", () => export.ExportToClipboardAsync());
        page.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { save, copy } });
        var status = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Name = "PART_Status" };
        status.Bind(TextBlock.TextProperty, new Binding(nameof(KeyExportViewModel.Status)));
        page.Children.Add(status);

        // Import: a container from a file or the clipboard, opened with its passphrase.
        page.Children.Add(Text("settings.connectors.import.title", "set-grp-h"));
        // The import passphrase has no binding; its current Text is read each time an import
        // starts.
        var importPassphrase = new TextBox { PasswordChar = '•', Name = "PART_ImportPassphrase" };
        importPassphrase.Classes.Add("cinp");
        page.Children.Add(importPassphrase);
        var importStatus = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        // Awaits the reader for the container bytes, which may be null. It then passes them to
        // ImportKeysAsync together with the passphrase, using an empty string when the box is
        // unset, and shows the text that call returns.
        async Task Import(Func<Task<byte[]?>> read)
            => importStatus.Text = await settings.ImportKeysAsync(await read(), importPassphrase.Text ?? string.Empty);
        var fromFile = Action("settings.connectors.import.file", "cbtn-ghost",
            () => Import(() => new AvaloniaKeyFilePicker(this).OpenCastKeysAsync(CancellationToken.None)));
        var fromClipboard = Action("settings.connectors.import.paste", "cbtn-ghost",
            () => Import(async () => KeyExportContainer.FromClipboardText(await new AvaloniaKeyClipboard(this).GetTextAsync(CancellationToken.None))));
        page.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { fromFile, fromClipboard } });
        page.Children.Add(importStatus);
    }

    /// <summary>
    /// Uses LocExtension outside XAML by calling ProvideValue with no service provider and casting
    /// the result to BindingBase.
    /// </summary>
    private static BindingBase LocBinding(string key) => (BindingBase)new LocExtension(key).ProvideValue(null!);

    private static TextBlock Text(string key, string styleClass)
    {
        // The indexer with "!" binds TextProperty to the localized binding.
        var text = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, [!TextBlock.TextProperty] = LocBinding(key) };
        text.Classes.Add(styleClass);
        return text;
    }

    private static TextBox Entry(string path, string name)
    {
        // Used for both export passphrases: each is masked and bound two-way to the given path of
        // the export model.
        var box = new TextBox { PasswordChar = '•', Name = name };
        box.Classes.Add("cinp");
        box.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        return box;
    }

    private static Button Action(string key, string styleClass, Func<Task> run)
    {
        var button = new Button { [!ContentControl.ContentProperty] = LocBinding(key) };
        button.Classes.Add(styleClass);
        // The handler awaits the given action on every click, so a second click starts another
        // run.
        button.Click += async (_, _) => await run();
        return button;
    }
}
