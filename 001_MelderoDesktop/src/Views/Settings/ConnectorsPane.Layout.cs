/*
 * Builds the Connectors settings page as a control tree in code and attaches it to the pane.
 * PopulateLayout wraps a padded StackPanel in a ScrollViewer and fills it with a header, an
 * overview stack of four sections and a host for the editor. The section builders share helpers
 * for style classes, setting rows and chips. All localized text and theme brushes go through
 * SetLocalized and BindResource, which resolve markup extensions against the caller's service
 * provider. Every binding here resolves against the inherited DataContext, except inside the LLM
 * section, which rebinds its own. Named parts are registered into one NameScope that is attached
 * to the root and completed last.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.Settings;
using Path = Avalonia.Controls.Shapes.Path;

namespace Meldero.Desktop.Views.Settings
{
    public partial class ConnectorsPane
    {
        /// <summary>
        /// Runs the builders in page order, top to bottom, and hands them one shared NameScope.
        /// Only the LLM section registers names into it.
        /// </summary>
        private static void PopulateLayout(IServiceProvider serviceProvider, ConnectorsPane root)
        {
            // The scope is created before any section so the LLM builder can register into it. It
            // is attached and completed only after the whole tree exists, so every Register call
            // must come before Complete.
            var nameScope = new NameScope();

            var scrollViewer = new ScrollViewer();
            root.Content = scrollViewer;

            var page = new StackPanel
            {
                Margin = new Thickness(32, 26, 32, 28),
                Spacing = 22
            };
            scrollViewer.Content = page;

            var header = new StackPanel { Spacing = 0 };
            header.Children.Add(CreateText("settings.connectors.title", serviceProvider, "set-h2"));
            header.Children.Add(CreateText("settings.connectors.subtitle", serviceProvider, "set-sub"));
            page.Children.Add(header);

            var overview = new StackPanel { Spacing = 22 };
            // The overview and the editor host watch the same Editor value with opposite
            // converters. While Editor is null only the overview shows, and once it is set only
            // the editor shows.
            overview.Bind(Visual.IsVisibleProperty, new Binding("Editor") { Converter = ObjectConverters.IsNull });
            page.Children.Add(overview);

            overview.Children.Add(CreateUsageSection(serviceProvider));
            overview.Children.Add(CreateRateProvidersSection(serviceProvider));
            overview.Children.Add(CreateCustomApisSection(serviceProvider));
            overview.Children.Add(CreateLlmProvidersSection(serviceProvider, nameScope));

            var editorHost = new ContentControl();
            editorHost.Bind(ContentControl.ContentProperty, new Binding("Editor"));
            editorHost.Bind(Visual.IsVisibleProperty, new Binding("Editor") { Converter = ObjectConverters.IsNotNull });
            // The template matches only CustomApiEditorViewModel content. Each time it is applied,
            // it asks the builder for a fresh control, and the cast assumes that builder returns a
            // Control.
            editorHost.ContentTemplate = new FuncDataTemplate<CustomApiEditorViewModel>((_, _) => (Control)ConnectorsPaneBuilder.BuildView(serviceProvider));
            page.Children.Add(editorHost);

            NameScope.SetNameScope(root, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Builds a non-interactive code sample of three lines, each made of Run inlines. An
        /// accent-coloured keyword comes first, followed by literal or localized text.
        /// </summary>
        private static StackPanel CreateUsageSection(IServiceProvider serviceProvider)
        {
            var section = new StackPanel { Spacing = 10 };
            section.Children.Add(CreateText("settings.connectors.usageGroup", serviceProvider, "set-grp-h"));

            var codeBorder = new Border();
            codeBorder.Classes.Add("conn-code");
            section.Children.Add(codeBorder);

            var lines = new StackPanel { Spacing = 2 };
            codeBorder.Child = lines;

            var promptLine = new TextBlock();
            // The trailing space in "PROMPT " separates the keyword from the localized example.
            // The CURRENCY and API keywords are followed directly by "(", so they carry no space.
            promptLine.Inlines.Add(CreateKeywordRun("PROMPT ", serviceProvider));
            var promptExample = new Run();
            SetLocalized(promptExample, Run.TextProperty, "settings.connectors.usageSnippet.promptExample", serviceProvider);
            BindResource(promptExample, TextElement.ForegroundProperty, "brush.ink", serviceProvider);
            promptLine.Inlines.Add(promptExample);
            // No foreground is set on this run, so it uses whatever the enclosing TextBlock
            // resolves to, unlike the ink-coloured example before it.
            promptLine.Inlines.Add(new Run { Text = " -> priceUSD" });
            lines.Children.Add(promptLine);

            var currencyLine = new TextBlock();
            currencyLine.Inlines.Add(CreateKeywordRun("CURRENCY", serviceProvider));
            currencyLine.Inlines.Add(new Run { Text = "(\"USD\", priceUSD, \"EUR\") -> itemEUR" });
            lines.Children.Add(currencyLine);

            var apiLine = new TextBlock();
            apiLine.Inlines.Add(CreateKeywordRun("API", serviceProvider));
            // The two trailing spaces keep a gap before the italic localized comment appended to
            // the same line.
            apiLine.Inlines.Add(new Run { Text = "(\"checkage\", \"isAdult\", userAge) -> isAdult  " });
            var apiComment = new Run { FontStyle = FontStyle.Italic };
            SetLocalized(apiComment, Run.TextProperty, "settings.connectors.usageSnippet.customConnectorComment", serviceProvider);
            BindResource(apiComment, TextElement.ForegroundProperty, "brush.ink.dim", serviceProvider);
            apiLine.Inlines.Add(apiComment);
            lines.Children.Add(apiLine);

            return section;
        }

        /// <summary>
        /// Builds the currency-rate card with an icon, title, status badge and info chips. Below
        /// the card it adds a row for choosing the provider, followed by a note.
        /// </summary>
        private static StackPanel CreateRateProvidersSection(IServiceProvider serviceProvider)
        {
            var section = new StackPanel { Spacing = 10 };
            section.Children.Add(CreateText("settings.connectors.rateProvidersGroup", serviceProvider, "set-grp-h"));

            var card = new Border();
            card.Classes.Add("conn-card");
            section.Children.Add(card);

            var cardContent = new StackPanel { Spacing = 12 };
            card.Child = cardContent;

            // Three columns: the icon and badge size to their content, and the title column takes
            // all the remaining width between them.
            var cardHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            cardContent.Children.Add(cardHeader);

            var icon = new Border { Margin = new Thickness(0, 0, 12, 0) };
            icon.Classes.Add("conn-ic");
            Grid.SetColumn(icon, 0);
            // The geometry is scaled uniformly into a 20x20 box, so its coordinate range only
            // affects proportions, not the drawn size.
            icon.Child = new Path
            {
                Width = 20,
                Height = 20,
                Stretch = Stretch.Uniform,
                Data = Geometry.Parse("M10,1 A9,9 0 1 0 10,19 A9,9 0 1 0 10,1 Z M1,10 H19 M10,1 C7,4 7,16 10,19 C13,16 13,4 10,1")
            };
            cardHeader.Children.Add(icon);

            var title = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(title, 1);
            title.Children.Add(CreateText("settings.connectors.currencyRates.name", serviceProvider, "conn-name"));
            title.Children.Add(CreateText("settings.connectors.currencyRates.desc", serviceProvider, "conn-url"));
            cardHeader.Children.Add(title);

            var badge = new Border();
            Grid.SetColumn(badge, 2);
            badge.Classes.Add("conn-badge");
            // The warn class is added to or removed from the badge as RatesWarning changes, which
            // lets styles restyle the badge without code here.
            badge.BindClass("warn", new Binding("RatesWarning"), null!);
            var badgeContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            badgeContent.Children.Add(new Ellipse());
            var badgeText = new TextBlock();
            badgeText.Bind(TextBlock.TextProperty, new Binding("RatesStatus"));
            badgeContent.Children.Add(badgeText);
            badge.Child = badgeContent;
            cardHeader.Children.Add(badge);

            var chips = new WrapPanel();
            cardContent.Children.Add(chips);

            // This source text is fixed and not localized. It carries the same "b" class as the
            // other chips' value parts.
            var sourceValue = new TextBlock { Text = "ECB / CBI" };
            sourceValue.Classes.Add("b");
            // Chips get an 8-unit right margin except the last, which gets 0, so the WrapPanel
            // leaves no trailing gap after the final chip.
            chips.Children.Add(CreateChip(new Thickness(0, 0, 8, 0),
                CreateText("settings.connectors.chipSource", serviceProvider),
                sourceValue));
            chips.Children.Add(CreateChip(new Thickness(0, 0, 8, 0),
                CreateText("settings.connectors.chipRefresh", serviceProvider),
                CreateText("settings.connectors.chipDaily", serviceProvider, "b")));
            // Here the "b"-classed text is passed as the label, so it appears first. CreateChip
            // always places its label left of its value.
            chips.Children.Add(CreateChip(new Thickness(0),
                CreateText("settings.connectors.chipEurPivot", serviceProvider, "b"),
                CreateText("settings.connectors.chipReferenceRates", serviceProvider)));

            var providerPicker = new ComboBox
            {
                MinWidth = 220,
                VerticalAlignment = VerticalAlignment.Center
            };
            providerPicker.Classes.Add("dropdown-field");
            providerPicker.Bind(ItemsControl.ItemsSourceProperty, new Binding("RateProviders"));
            // TwoWay means a pick in the combo box is written back to SelectedRateProvider, not
            // just read from it.
            providerPicker.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedRateProvider") { Mode = BindingMode.TwoWay });
            section.Children.Add(CreateSettingRow("settings.connectors.provider.label", "settings.connectors.provider.desc", providerPicker, true, serviceProvider));

            var providerNote = new TextBlock { FontStyle = FontStyle.Italic };
            providerNote.Classes.Add("set-row-ds");
            providerNote.Bind(TextBlock.TextProperty, new Binding("RateProviderNote"));
            section.Children.Add(providerNote);

            return section;
        }

        /// <summary>
        /// Lists the custom API profiles through builder-supplied panel and item templates. Below
        /// them sits a dashed "add" button that shows only while CanAddCustomApi is true.
        /// </summary>
        private static StackPanel CreateCustomApisSection(IServiceProvider serviceProvider)
        {
            var section = new StackPanel { Spacing = 10 };
            section.Children.Add(CreateText("settings.connectors.customApisGroup", serviceProvider, "set-grp-h"));

            var profiles = new ItemsControl();
            profiles.Bind(ItemsControl.ItemsSourceProperty, new Binding("CustomApis"));
            // The panel factory runs whenever the ItemsControl needs a panel, and the item
            // template runs once per CustomApiProfileRowViewModel item.
            profiles.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)ConnectorsPaneBuilder.BuildRoot(serviceProvider));
            profiles.ItemTemplate = new FuncDataTemplate<CustomApiProfileRowViewModel>((_, _) => (Control)ConnectorsPaneBuilder.BuildCustomApiCard(serviceProvider));
            section.Children.Add(profiles);

            var addButton = new Button();
            addButton.Classes.Add("conn-add");
            addButton.Bind(Visual.IsVisibleProperty, new Binding("CanAddCustomApi"));
            addButton.Bind(Button.CommandProperty, new Binding("AddCustomApiCommand"));
            section.Children.Add(addButton);

            // A single-cell Grid stacks the dashed frame and the label in the same space, with the
            // label centred over the frame.
            var addContent = new Grid();
            addButton.Content = addContent;

            // The -14 margin lets the frame extend 14 units past the grid on every side. Dash
            // lengths are multiples of the stroke thickness, so 4 and 3 at 1.5 give 6 units on and
            // 4.5 units off.
            var dashedFrame = new Rectangle
            {
                RadiusX = 13,
                RadiusY = 13,
                StrokeThickness = 1.5,
                StrokeDashArray = new AvaloniaList<double> { 4, 3 },
                Margin = new Thickness(-14)
            };
            BindResource(dashedFrame, Shape.StrokeProperty, "brush.op.border", serviceProvider);
            addContent.Children.Add(dashedFrame);

            var addLabel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 9,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            var plus = new Path
            {
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform,
                Data = Geometry.Parse("M8,2 V14 M2,8 H14")
            };
            BindResource(plus, Shape.FillProperty, "brush.accent", serviceProvider);
            addLabel.Children.Add(plus);
            addLabel.Children.Add(CreateText("settings.connectors.addCustomApi", serviceProvider));
            addContent.Children.Add(addLabel);

            return section;
        }

        /// <summary>
        /// The caller's nameScope receives the list and both key buttons. This section also hosts
        /// the currency-cache and receipt-printer rows.
        /// </summary>
        private static StackPanel CreateLlmProvidersSection(IServiceProvider serviceProvider, NameScope nameScope)
        {
            var section = new StackPanel { Spacing = 10 };
            // From here on, every binding inside this section resolves against LlmSettings,
            // including Providers, ShowKeyTransfer, CurrencyCacheEnabled and the printer bindings.
            section.Bind(StyledElement.DataContextProperty, new Binding("LlmSettings"));
            // The Self source makes this read the section's own DataContext, which is LlmSettings
            // after the line above. The whole section therefore hides while LlmSettings is null.
            section.Bind(Visual.IsVisibleProperty, new Binding("DataContext")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.Self),
                Converter = ObjectConverters.IsNotNull
            });
            section.Children.Add(CreateText("settings.connectors.llmProvidersGroup", serviceProvider, "set-grp-h"));

            // Setting Name and registering it under the same string lets the element be found
            // through the root's scope once PopulateLayout attaches it.
            var providers = new ItemsControl { Name = "PART_LlmProviders" };
            nameScope.Register("PART_LlmProviders", providers);
            providers.Bind(ItemsControl.ItemsSourceProperty, new Binding("Providers"));
            providers.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)ConnectorsPaneBuilder.BuildStackPanel(serviceProvider));
            providers.ItemTemplate = new FuncDataTemplate<LlmProviderRow>((_, _) => CreateLlmProviderRow(serviceProvider));
            section.Children.Add(providers);

            var keyActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            keyActions.Bind(Visual.IsVisibleProperty, new Binding("ShowKeyTransfer"));
            section.Children.Add(keyActions);

            // Only a style class, a localized caption and a scoped name are set here. This builder
            // binds no command to either key button.
            var exportKeys = new Button { Name = "PART_ExportKeys" };
            exportKeys.Classes.Add("cbtn-ghost");
            nameScope.Register("PART_ExportKeys", exportKeys);
            SetLocalized(exportKeys, ContentControl.ContentProperty, "settings.connectors.exportKeys", serviceProvider);
            keyActions.Children.Add(exportKeys);

            var importKeys = new Button { Name = "PART_ImportKeys" };
            importKeys.Classes.Add("cbtn-ghost");
            nameScope.Register("PART_ImportKeys", importKeys);
            SetLocalized(importKeys, ContentControl.ContentProperty, "settings.connectors.importKeys", serviceProvider);
            keyActions.Children.Add(importKeys);

            var cacheSwitch = new ToggleSwitch { VerticalAlignment = VerticalAlignment.Center };
            cacheSwitch.Classes.Add("pill-switch");
            cacheSwitch.Bind(ToggleButton.IsCheckedProperty, new Binding("CurrencyCacheEnabled") { Mode = BindingMode.TwoWay });
            // This is the first row after the key actions, so it gets the "first" class. The
            // printer row below passes false.
            section.Children.Add(CreateSettingRow("settings.connectors.currencyCache", "settings.connectors.currencyCache.desc", cacheSwitch, true, serviceProvider));

            var printerPicker = new ComboBox
            {
                MinWidth = 170,
                VerticalAlignment = VerticalAlignment.Center
            };
            printerPicker.Classes.Add("dropdown-field");
            printerPicker.Bind(ItemsControl.ItemsSourceProperty, new Binding("ReceiptPrinters"));
            printerPicker.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedReceiptPrinter") { Mode = BindingMode.TwoWay });
            section.Children.Add(CreateSettingRow("settings.connectors.receiptPrinter", "settings.connectors.receiptPrinter.desc", printerPicker, false, serviceProvider));

            return section;
        }

        /// <summary>
        /// Builds a labelled row: the name and description stack in the stretching column, and the
        /// supplied editor sits in the Auto column at the right. The editor's Grid column is set
        /// here, so callers need not set it, and the editor must not already have a parent.
        /// </summary>
        private static Border CreateSettingRow(string nameKey, string descriptionKey, Control editor, bool first, IServiceProvider serviceProvider)
        {
            var row = new Border();
            row.Classes.Add("set-row");
            // The "first" class is only added, never removed, and the rows are never reused, so
            // one flag per row is enough.
            if (first)
            {
                row.Classes.Add("first");
            }

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            row.Child = grid;

            var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(labels, 0);
            labels.Children.Add(CreateText(nameKey, serviceProvider, "set-row-nm"));
            labels.Children.Add(CreateText(descriptionKey, serviceProvider, "set-row-ds"));
            grid.Children.Add(labels);

            Grid.SetColumn(editor, 1);
            grid.Children.Add(editor);

            return row;
        }

        /// <summary>
        /// The label always goes before the value in a horizontal stack. Both TextBlocks are
        /// reparented into the chip, so each one can be passed only once.
        /// </summary>
        private static Border CreateChip(Thickness margin, TextBlock label, TextBlock value)
        {
            var chip = new Border { Margin = margin };
            chip.Classes.Add("conn-chip");
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            content.Children.Add(label);
            content.Children.Add(value);
            chip.Child = content;
            return chip;
        }

        /// <summary>
        /// The keyword text is literal rather than localized. Only its brush follows the theme,
        /// through the accent resource.
        /// </summary>
        private static Run CreateKeywordRun(string text, IServiceProvider serviceProvider)
        {
            var run = new Run { FontWeight = FontWeight.SemiBold, Text = text };
            BindResource(run, TextElement.ForegroundProperty, "brush.accent", serviceProvider);
            return run;
        }

        /// <summary>
        /// With no classes passed, the loop is skipped and the TextBlock keeps the default style.
        /// </summary>
        private static TextBlock CreateText(string key, IServiceProvider serviceProvider, params string[] classes)
        {
            var textBlock = new TextBlock();
            foreach (var styleClass in classes)
            {
                textBlock.Classes.Add(styleClass);
            }
            SetLocalized(textBlock, TextBlock.TextProperty, key, serviceProvider);
            return textBlock;
        }

        /// <summary>
        /// The localization extension may yield either a binding or a plain value. A binding is
        /// attached so the property follows its source, and any other result is stored once with
        /// SetValue.
        /// </summary>
        private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
        {
            var value = new LocExtension(key).ProvideValue(serviceProvider);
            if (value is BindingBase binding)
            {
                target.Bind(property, binding);
            }
            else
            {
                target.SetValue(property, value);
            }
        }

        /// <summary>
        /// ProvideValue yields a dynamic-resource binding for the key, so the property picks up a
        /// new brush whenever that resource is replaced, for example by a theme change.
        /// </summary>
        private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string resourceKey, IServiceProvider serviceProvider)
        {
            var binding = new DynamicResourceExtension(resourceKey).ProvideValue(serviceProvider);
            target.Bind(property, binding);
        }
    }
}
