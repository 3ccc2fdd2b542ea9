/*
 * Builds, in code, the visual tree of one custom API connector card, whose bindings expect an
 * inherited DataContext holding a single connector item. Texts, the badge's warn class and the
 * command parameter read properties of that item. The edit and delete buttons instead look up to
 * the nearest ItemsControl and bind to commands on its DataContext. Small helpers create the chip
 * borders, the icon tool buttons and text blocks filled through the localisation extension, which
 * is resolved with the service provider passed in.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.Settings;
using Path = Avalonia.Controls.Shapes.Path;

namespace Meldero.Desktop.Views.Settings;

public partial class ConnectorsPane : UserControl
{
    private partial class ConnectorsPaneBuilder
    {
        /// <summary>
        /// Bindings here have no Source, so they resolve against whatever DataContext the card
        /// inherits. The caller must place the card where that context exposes Name, BaseUrl,
        /// NeedsKey, BadgeText, AuthLabel, FunctionCountLabel, FunctionList and Id.
        /// </summary>
        public static object BuildCustomApiCard(IServiceProvider serviceProvider)
        {
            var card = new Border();
            card.Classes.Add("conn-card");

            var content = new StackPanel { Spacing = 12d };
            card.Child = content;

            // The icon takes an Auto column and the titles take the remaining width, which pushes
            // the badge and the action buttons to the right in the last two Auto columns. Column
            // indexes set below must stay within 0 to 3.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
            content.Children.Add(header);

            var icon = new Border { Margin = new Thickness(0d, 0d, 12d, 0d) };
            icon.Classes.Add("conn-ic");
            Grid.SetColumn(icon, 0);
            icon.Child = new Path
            {
                Width = 20d,
                Height = 20d,
                Stretch = Stretch.Uniform,
                Data = Geometry.Parse("M7,1 V4 M13,1 V4 M6,4 H14 V9 A4,4 0 0 1 6,9 Z M10,13 V19")
            };
            header.Children.Add(icon);

            var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(titles, 1);
            header.Children.Add(titles);

            var nameText = new TextBlock();
            nameText.Classes.Add("conn-name");
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            titles.Children.Add(nameText);

            var urlText = new TextBlock();
            urlText.Classes.Add("conn-url");
            urlText.Bind(TextBlock.TextProperty, new Binding("BaseUrl"));
            titles.Children.Add(urlText);

            var badge = new Border
            {
                Margin = new Thickness(0d, 0d, 8d, 0d),
                VerticalAlignment = VerticalAlignment.Center
            };
            badge.Classes.Add("conn-badge");
            // The warn style class is added while NeedsKey is true and removed when it is false,
            // so one badge control covers both looks.
            badge.BindClass("warn", new Binding("NeedsKey"), null);
            Grid.SetColumn(badge, 2);
            header.Children.Add(badge);

            var badgeContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5d };
            badge.Child = badgeContent;
            // The ellipse gets no size or fill here, so its appearance comes entirely from styles
            // applied through the badge's classes.
            badgeContent.Children.Add(new Ellipse());

            var badgeText = new TextBlock();
            badgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
            badgeContent.Children.Add(badgeText);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6d,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(actions, 3);
            header.Children.Add(actions);

            // Command names come from nameof, so renaming a view model command fails compilation
            // instead of leaving a button silently unbound.
            actions.Children.Add(CreateToolButton(
                nameof(SettingsWindowViewModel.EditCustomApiCommand),
                "M11,1 L14,4 L5,13 L1,14 L2,10 Z"));
            actions.Children.Add(CreateToolButton(
                nameof(SettingsWindowViewModel.DeleteCustomApiCommand),
                "M3,3 H12 M5,3 V2 H10 V3 M4,3 V13 H11 V3 M6,5 V11 M9,5 V11"));

            var chips = new WrapPanel();
            content.Children.Add(chips);

            // Every chip except the last gets an 8-unit right margin to space the chips inside the
            // WrapPanel. The returns chip passes default, which is a zero Thickness.
            var authChip = CreateChip(new Thickness(0d, 0d, 8d, 0d));
            var authContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4d };
            authChip.Child = authContent;
            authContent.Children.Add(CreateLocalisedText("settings.connectors.chipAuth", serviceProvider));
            var authValue = new TextBlock();
            authValue.Classes.Add("b");
            authValue.Bind(TextBlock.TextProperty, new Binding("AuthLabel"));
            authContent.Children.Add(authValue);
            chips.Children.Add(authChip);

            var countChip = CreateChip(new Thickness(0d, 0d, 8d, 0d));
            var countText = new TextBlock();
            countText.Classes.Add("b");
            countText.Bind(TextBlock.TextProperty, new Binding("FunctionCountLabel"));
            countChip.Child = countText;
            chips.Children.Add(countChip);

            var functionsChip = CreateChip(new Thickness(0d, 0d, 8d, 0d));
            var functionsText = new TextBlock();
            functionsText.Bind(TextBlock.TextProperty, new Binding("FunctionList"));
            functionsChip.Child = functionsText;
            chips.Children.Add(functionsChip);

            var returnsChip = CreateChip(default);
            var returnsContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4d };
            returnsChip.Child = returnsContent;
            returnsContent.Children.Add(CreateLocalisedText("settings.connectors.chipReturns", serviceProvider));
            // The return type is a fixed localised label that is not bound to the item, so every
            // card shows the same value.
            var returnsValue = CreateLocalisedText("settings.connectors.chipNumberType", serviceProvider);
            returnsValue.Classes.Add("b");
            returnsContent.Children.Add(returnsValue);
            chips.Children.Add(returnsChip);

            return card;
        }

        private static Border CreateChip(Thickness margin)
        {
            var chip = new Border { Margin = margin };
            chip.Classes.Add("conn-chip");
            return chip;
        }

        private static Button CreateToolButton(string commandName, string iconData)
        {
            var button = new Button();
            button.Classes.Add("xtool");
            // The card's own DataContext is the item, so the command path walks up to the first
            // ItemsControl ancestor and reads its DataContext. If no such ancestor exists, the
            // binding resolves nothing and the button has no command.
            button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // Passing the item's Id tells the shared command which connector to edit or delete.
            button.Bind(Button.CommandParameterProperty, new Binding("Id"));
            button.Content = new Path
            {
                Width = 15d,
                Height = 15d,
                Stretch = Stretch.Uniform,
                Data = Geometry.Parse(iconData)
            };
            return button;
        }

        private static TextBlock CreateLocalisedText(string key, IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // ProvideValue may return a binding, which is attached so the text follows its source,
            // or a plain value, which is copied once. A null value leaves Text null.
            object value = new LocExtension(key).ProvideValue(serviceProvider);
            if (value is BindingBase binding)
            {
                textBlock.Bind(TextBlock.TextProperty, binding);
            }
            else
            {
                textBlock.Text = value?.ToString();
            }
            return textBlock;
        }
    }
}
