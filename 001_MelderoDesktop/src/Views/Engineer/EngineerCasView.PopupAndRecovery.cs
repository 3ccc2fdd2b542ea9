/*
 * Builds, in code, the visual trees for two item templates of the engineer CAS view: a selectable
 * popup row and a recovery card with recover and discard actions. Each builder creates its
 * controls, binds them by property name to the item in its data context, and returns the root
 * control. Theme brushes come from resource lookups on the control itself, so they resolve within
 * that control's resource scope. Localised button captions pass through SetLocalisedContent, which
 * accepts either a binding or a plain value from the localisation extension.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Meldero.Desktop.Localisation;

namespace Meldero.Desktop.Views.Engineer
{
    public partial class EngineerCasView : UserControl
    {
        private partial class MenuItemBuilders
        {
            public static object BuildPopItemButton(IServiceProvider serviceProvider)
            {
                var button = new Button();
                button.Classes.Add("eca-pop-it");
                button.BindClass("on", new Binding("On"), null);
                // The button's own DataContext is the popup item, so the command is taken from the
                // DataContext of the nearest ItemsControl ancestor instead.
                button.Bind(Button.CommandProperty, new Binding("DataContext.SelectCommand")
                {
                    Mode = BindingMode.OneWay,
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl)
                    }
                });
                // An empty binding path yields the item itself, so SelectCommand receives the
                // clicked item as its parameter.
                button.Bind(Button.CommandParameterProperty, new Binding());

                // The caption takes the remaining width and the annotation sits at the right,
                // sized to its text.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto")
                };
                button.Content = grid;

                var caption = new TextBlock();
                grid.Children.Add(caption);
                Grid.SetColumn(caption, 0);
                caption.Classes.Add("nm");
                caption.Bind(TextBlock.TextProperty, new Binding("Caption"));

                var annotation = new TextBlock();
                grid.Children.Add(annotation);
                Grid.SetColumn(annotation, 1);
                annotation.Classes.Add("sub");
                annotation.Bind(TextBlock.TextProperty, new Binding("Annotation"));

                return button;
            }

            public static object BuildRecoveryCard(IServiceProvider serviceProvider)
            {
                // The bottom margin of 8 separates cards when several are stacked.
                var border = new Border
                {
                    Margin = new Thickness(0, 0, 0, 8),
                    Padding = new Thickness(12),
                    CornerRadius = new CornerRadius(8)
                };
                // Binding to the resource observable, rather than reading the resource once, lets
                // the brush follow later changes to that resource.
                border.Bind(Border.BackgroundProperty, border.GetResourceObservable("brush.paper"));
                border.BorderThickness = new Thickness(1);
                border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("brush.line"));

                // The text column takes the remaining width, and the two buttons get Auto columns
                // sized to their captions.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto")
                };
                border.Child = grid;

                var stackPanel = new StackPanel();
                grid.Children.Add(stackPanel);
                Grid.SetColumn(stackPanel, 0);
                stackPanel.Spacing = 2;
                stackPanel.VerticalAlignment = VerticalAlignment.Center;

                var designation = new TextBlock();
                stackPanel.Children.Add(designation);
                designation.Bind(TextBlock.TextProperty, new Binding("Designation"));
                designation.FontWeight = FontWeight.SemiBold;
                // Trimming keeps a long designation inside the star column so it cannot squeeze
                // the buttons.
                designation.TextTrimming = TextTrimming.CharacterEllipsis;
                designation.Bind(TextBlock.ForegroundProperty, designation.GetResourceObservable("brush.ink"));

                var measure = new TextBlock();
                stackPanel.Children.Add(measure);
                measure.Bind(TextBlock.TextProperty, new Binding("Measure"));
                measure.FontSize = 12;
                measure.Bind(TextBlock.ForegroundProperty, measure.GetResourceObservable("brush.ink.dim"));

                var recoverButton = new Button();
                grid.Children.Add(recoverButton);
                Grid.SetColumn(recoverButton, 1);
                SetLocalisedContent(recoverButton, new LocExtension("engineer.cas.recovery.recover").ProvideValue(serviceProvider));
                recoverButton.Margin = new Thickness(8, 0, 0, 0);
                // Unlike the popup row, this command is resolved on the card's own item, so each
                // card acts on its own backup.
                recoverButton.Bind(Button.CommandProperty, new Binding("RecoverCommand") { Mode = BindingMode.OneWay });

                var discardButton = new Button();
                grid.Children.Add(discardButton);
                Grid.SetColumn(discardButton, 2);
                SetLocalisedContent(discardButton, new LocExtension("engineer.cas.recovery.discard").ProvideValue(serviceProvider));
                discardButton.Margin = new Thickness(8, 0, 0, 0);
                discardButton.Bind(Button.CommandProperty, new Binding("DiscardBackupCommand") { Mode = BindingMode.OneWay });

                return border;
            }

            /// <summary>
            /// LocExtension.ProvideValue may return either a binding or a ready value, and this
            /// helper handles both cases.
            /// </summary>
            private static void SetLocalisedContent(ContentControl control, object value)
            {
                // A binding must be attached with Bind; assigning it to Content would display the
                // binding object rather than the text it produces.
                if (value is BindingBase binding)
                {
                    control.Bind(ContentControl.ContentProperty, binding);
                }
                else
                {
                    control.Content = value;
                }
            }
        }
    }
}
