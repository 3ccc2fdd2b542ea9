/*
 * Builds in code the control tree for one recursion-sequence card and returns its root border. The
 * card is a thin coloured side bar beside a body that stacks, in order, a header (badge,
 * one/two-term order selector, remove button), a formula editor, a symbol palette, seed inputs
 * with a sum toggle, and an error line. Every data binding is a ReflectionBinding resolved by
 * property name against the card's data context at run time, so each string path must match a
 * property on the bound item. Localised text goes through LocExtension with the passed service
 * provider, and brushes and fonts come from resource observables, via the small helpers at the
 * bottom.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Meldero.Desktop.Localisation;
using Path = Avalonia.Controls.Shapes.Path;

namespace Meldero.Desktop.Views.School {

    public partial class SchoolRecursionView : UserControl {

        private partial class RecursionViewClosure {

            /// <summary>
            /// The service provider is used only to resolve localised strings; all other values
            /// come from bindings or resources.
            /// </summary>
            public static object BuildViewTree(IServiceProvider services) {
                var slot = new Border();
                slot.Classes.Add("rec-slot");

                // Column 0 is a fixed 3-unit strip for the accent bar, and column 1 takes all
                // remaining width for the body.
                var root = new Grid { ColumnDefinitions = new ColumnDefinitions("3,*") };
                slot.Child = root;

                var bar = new Border();
                Grid.SetColumn(bar, 0);
                bar.Classes.Add("rec-bar");
                // The hueA/hueB/hueC classes track the item's HueA/HueB/HueC flags, so styles can
                // recolour the bar per sequence; the badge letter gets the same treatment below.
                BindHues(bar);
                root.Children.Add(bar);

                var body = new StackPanel { Margin = new Thickness(12, 11), Spacing = 9 };
                Grid.SetColumn(body, 1);
                root.Children.Add(body);

                // Header: badge, order selector, remove button
                var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
                body.Children.Add(header);

                var badge = new Border();
                badge.Classes.Add("rec-badge");
                var badgeLetter = new TextBlock();
                badgeLetter.Classes.Add("rec-badge-letter");
                BindHues(badgeLetter);
                badgeLetter.Bind(TextBlock.TextProperty, new ReflectionBinding("Badge"));
                badge.Child = badgeLetter;
                header.Children.Add(badge);

                var orderFrame = new Border {
                    Margin = new Thickness(10, 0, 0, 0),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(9),
                    Padding = new Thickness(2)
                };
                Grid.SetColumn(orderFrame, 1);
                BindResource(orderFrame, Border.BackgroundProperty, "brush.surface");
                BindResource(orderFrame, Border.BorderBrushProperty, "brush.line");
                header.Children.Add(orderFrame);

                var orderPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
                orderFrame.Child = orderPanel;
                // Each segment sends its order ("1" or "2") as the command parameter to
                // SelectOrderCommand, while its "on" class follows IsOneTerm or IsTwoTerm to show
                // the selection.
                orderPanel.Children.Add(BuildOrderButton(services, "IsOneTerm", "1", "school.recursion.oneTerm", "school.recursion.oneTermTooltip"));
                orderPanel.Children.Add(BuildOrderButton(services, "IsTwoTerm", "2", "school.recursion.twoTerm", "school.recursion.twoTermTooltip"));

                var remove = new Button();
                // Column 2 is the star column and stays empty, so it absorbs spare width and
                // pushes the remove button to the right edge.
                Grid.SetColumn(remove, 3);
                remove.Classes.Add("rec-remove");
                // The command is taken from the DataContext of the nearest ancestor ItemsControl,
                // the owner of the list, rather than from the card itself.
                remove.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.RemoveSequenceCommand") {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
                });
                // A binding with no path yields the card's own data context, so the owner's remove
                // command receives the exact item to delete.
                remove.Bind(Button.CommandParameterProperty, new ReflectionBinding());
                ApplyLocalised(remove, ToolTip.TipProperty, "school.recursion.removeSequenceTooltip", services);
                // The path draws two crossing diagonals between 6 and 18, and Stretch.Uniform
                // scales them to fill the 14×14 box.
                var cross = new Path {
                    Width = 14,
                    Height = 14,
                    Stretch = Stretch.Uniform,
                    StrokeThickness = 1.7,
                    StrokeLineCap = PenLineCap.Round,
                    Data = Geometry.Parse("M6 6 L18 18 M18 6 L6 18")
                };
                // The stroke follows the enclosing button's Foreground, so hover or pressed styles
                // that change the button's foreground also recolour the cross.
                cross.Bind(Shape.StrokeProperty, new ReflectionBinding("Foreground") {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
                });
                remove.Content = cross;
                header.Children.Add(remove);

                // Formula row
                var formulaRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
                body.Children.Add(formulaRow);

                var lhs = new TextBlock();
                lhs.Classes.Add("rec-lhs");
                lhs.Bind(TextBlock.TextProperty, new ReflectionBinding("LhsPrefix"));
                formulaRow.Children.Add(lhs);

                var formula = new TextBox { Margin = new Thickness(8, 0, 0, 0) };
                Grid.SetColumn(formula, 1);
                formula.Classes.Add("rec-formula");
                ApplyLocalised(formula, TextBox.PlaceholderTextProperty, "school.recursion.rhsPlaceholder", services);
                // TwoWay sends typed text back into Rhs as well as showing its current value.
                formula.Bind(TextBox.TextProperty, new ReflectionBinding("Rhs") { Mode = BindingMode.TwoWay });
                formulaRow.Children.Add(formula);

                // Symbol palette
                var palette = new ItemsControl {
                    ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildRootWrapPanel()),
                    ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildTokenButton())
                };
                palette.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Palette"));
                body.Children.Add(palette);

                // Initial values and running sum
                var seedRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                body.Children.Add(seedRow);

                var seeds = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                seedRow.Children.Add(seeds);
                seeds.Children.Add(BuildSeed("Initial0Label", "Initial0"));
                // The second seed is built like the first but stays visible only while
                // ShowSecondInitial is true.
                var secondSeed = BuildSeed("Initial1Label", "Initial1");
                secondSeed.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowSecondInitial"));
                seeds.Children.Add(secondSeed);

                var sigmaPanel = new StackPanel {
                    Orientation = Orientation.Horizontal,
                    Spacing = 7,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(sigmaPanel, 1);
                seedRow.Children.Add(sigmaPanel);

                // Empty On and Off contents hide the switch's built-in captions, so SigmaLabel
                // beside it is the only visible text.
                var sigmaSwitch = new ToggleSwitch { OnContent = "", OffContent = "" };
                sigmaSwitch.Classes.Add("pill-switch");
                sigmaSwitch.Bind(ToggleSwitch.IsCheckedProperty, new ReflectionBinding("SigmaOn") { Mode = BindingMode.TwoWay });
                ApplyLocalised(sigmaSwitch, ToolTip.TipProperty, "school.recursion.sigmaToggleTooltip", services);
                sigmaPanel.Children.Add(sigmaSwitch);

                var sigmaLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 13 };
                sigmaLabel.Bind(TextBlock.TextProperty, new ReflectionBinding("SigmaLabel"));
                BindResource(sigmaLabel, TextBlock.FontFamilyProperty, "font.display");
                BindResource(sigmaLabel, TextBlock.ForegroundProperty, "brush.ink.dim");
                sigmaPanel.Children.Add(sigmaLabel);

                // Error line
                var error = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11.5 };
                // Visibility and text are bound separately, so the line is hidden whenever
                // HasError is false, whatever Error holds.
                error.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasError"));
                error.Bind(TextBlock.TextProperty, new ReflectionBinding("Error"));
                BindResource(error, TextBlock.FontFamilyProperty, "font.ui");
                BindResource(error, TextBlock.ForegroundProperty, "brush.semantic.negative");
                body.Children.Add(error);

                return slot;
            }

            /// <summary>
            /// Builds one segment of the order selector. isOnPath names the boolean that sets the
            /// "on" class, and order becomes the fixed command parameter.
            /// </summary>
            private static Button BuildOrderButton(IServiceProvider services, string isOnPath, string order, string contentKey, string tooltipKey) {
                var button = new Button { CommandParameter = order };
                button.Classes.Add("stat-seg");
                // The null third argument passes no anchor to BindClass, so the class binding
                // depends only on the button and its data context.
                button.BindClass("on", new ReflectionBinding(isOnPath), null);
                button.Bind(Button.CommandProperty, new ReflectionBinding("SelectOrderCommand"));
                ApplyLocalised(button, ContentControl.ContentProperty, contentKey, services);
                ApplyLocalised(button, ToolTip.TipProperty, tooltipKey, services);
                return button;
            }

            /// <summary>
            /// Builds a label and value pair for one initial term. labelPath supplies the label
            /// text, and valuePath is bound TwoWay so edits in the box reach the item.
            /// </summary>
            private static StackPanel BuildSeed(string labelPath, string valuePath) {
                var panel = new StackPanel {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalAlignment = VerticalAlignment.Center
                };

                var label = new TextBlock { FontSize = 14 };
                label.Classes.Add("rec-lhs");
                label.Bind(TextBlock.TextProperty, new ReflectionBinding(labelPath));
                panel.Children.Add(label);

                var value = new TextBox();
                value.Classes.Add("rec-seed");
                value.Bind(TextBox.TextProperty, new ReflectionBinding(valuePath) { Mode = BindingMode.TwoWay });
                panel.Children.Add(value);

                return panel;
            }

            /// <summary>
            /// Gives an element three independent class bindings. Any combination of the three hue
            /// flags can be true at once, and the order of conflicting rules is left to the styles.
            /// </summary>
            private static void BindHues(StyledElement element) {
                element.BindClass("hueA", new ReflectionBinding("HueA"), null);
                element.BindClass("hueB", new ReflectionBinding("HueB"), null);
                element.BindClass("hueC", new ReflectionBinding("HueC"), null);
            }

            /// <summary>
            /// GetResourceObservable re-emits whenever the resource under this key changes for the
            /// control, so the property follows theme or resource swaps without rebuilding the
            /// card.
            /// </summary>
            private static void BindResource(Control target, AvaloniaProperty property, string key) =>
                target.Bind(property, target.GetResourceObservable(key));

            /// <summary>
            /// LocExtension can return either a binding, which keeps the text live when it changes,
            /// or a plain value. A binding is attached, and anything else is set once as a fixed
            /// value.
            /// </summary>
            private static void ApplyLocalised(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider services) {
                var value = new LocExtension(key).ProvideValue(services);
                if (value is BindingBase binding)
                    target.Bind(property, binding);
                else
                    target.SetValue(property, value);
            }
        }
    }
}
