/*
 * Builds, in code rather than XAML, the card that shows one conditional-format rule in the
 * spreadsheet view. BuildRuleEditor gets the owning SchoolSpreadsheetView from the XAML service
 * provider, so that pointer presses on the header and on the remove button reach that view's
 * handlers. Each of those controls carries the rule Id in its Tag. All data bindings are
 * ReflectionBindings resolved against the item's data context, so the card follows IsExpanded, the
 * kind flags, Name, Scope and the min/max labels. The private helpers build the kind swatches, the
 * colour chips and the localised labels.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Meldero.Desktop.Localisation;
using Path = Avalonia.Controls.Shapes.Path;

namespace Meldero.Desktop.Views.School;

public partial class SchoolSpreadsheetView : UserControl
{
    /// <summary>
    /// Item template for one conditional-format rule: a clickable header
    /// (grip, kind swatch, name and range, caret) above an expandable body
    /// with the data-bar fill colours, the min/max labels and a remove button.
    /// </summary>
    private partial class ConditionalFormatRuleTemplate
    {
        /// <summary>
        /// The provider must come from a XAML load whose root object is a SchoolSpreadsheetView,
        /// because the casts below assume it. A missing IRootObjectProvider or a different root
        /// type makes them throw.
        /// </summary>
        public static object BuildRuleEditor(IServiceProvider serviceProvider)
        {
            var rootProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!;
            var view = (SchoolSpreadsheetView)rootProvider.RootObject;

            var rule = new Border();
            rule.Classes.Add("cf-rule");
            // The "on" class and the body's visibility (86) follow the same IsExpanded flag, so
            // the styling of an open card and its shown body stay in step.
            rule.BindClass("on", new ReflectionBinding("IsExpanded"), null);

            // Each card gets its own name scope, so the "CfRemove" name registered below is unique
            // within its card and does not clash with the same name in other cards.
            var nameScope = new NameScope();
            NameScope.SetNameScope(rule, nameScope);

            var content = new StackPanel();
            rule.Child = content;

            // ── header ──────────────────────────────────────────────────────
            var header = new Border();
            header.Classes.Add("cf-rule-hd");
            // The shared header handler reads the Id from Tag to tell which rule was pressed.
            header.Bind(Control.TagProperty, new ReflectionBinding("Id"));
            // With Bubble routing, presses on the grip, swatch or titles inside the header also
            // reach the handler. Because handledEventsToo is false, a press already marked handled
            // by a child is not seen.
            header.AddHandler(InputElement.PointerPressedEvent, view.OnRuleHeaderPressed,
                RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            content.Children.Add(header);

            // The columns hold the grip, the swatch, the titles (which take the remaining width)
            // and the caret.
            var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
            header.Child = headerGrid;

            // Each "M x y h.01" draws a segment only 0.01 wide, so the six points in two columns
            // of three are as large as the stroke applied to them.
            var grip = new Path { Data = Geometry.Parse("M9 5 h.01 M15 5 h.01 M9 12 h.01 M15 12 h.01 M9 19 h.01 M15 19 h.01") };
            grip.Classes.Add("cf-grip");
            Grid.SetColumn(grip, 0);
            headerGrid.Children.Add(grip);

            // All three swatches sit in column 1 and each is visible only while its own flag is
            // true. If more than one flag were true, they would overlap.
            headerGrid.Children.Add(KindSwatch("bar", "IsDataBar"));
            headerGrid.Children.Add(KindSwatch("scale", "IsColorScale"));
            headerGrid.Children.Add(KindSwatch("thr", "IsThreshold"));

            var titles = new StackPanel
            {
                Margin = new Thickness(9, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(titles, 2);
            headerGrid.Children.Add(titles);

            var ruleName = new TextBlock();
            ruleName.Classes.Add("cf-nm");
            ruleName.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
            titles.Children.Add(ruleName);

            var ruleScope = new TextBlock();
            ruleScope.Classes.Add("cf-rng");
            ruleScope.Bind(TextBlock.TextProperty, new ReflectionBinding("Scope"));
            titles.Children.Add(ruleScope);

            // A downward chevron running from (5,8) to (9,12) and back up to (13,8).
            var caret = new Path { Data = Geometry.Parse("M5 8 l4 4 l4 -4") };
            caret.Classes.Add("cf-caret");
            Grid.SetColumn(caret, 3);
            headerGrid.Children.Add(caret);

            // ── body ────────────────────────────────────────────────────────
            var body = new StackPanel();
            body.Classes.Add("cf-rule-body");
            body.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsExpanded"));
            content.Children.Add(body);

            var fillRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            fillRow.Classes.Add("cf-row");
            // The fill and range rows appear only for data bars, so for other rule kinds the body
            // shows just the remove button.
            fillRow.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsDataBar"));
            body.Children.Add(fillRow);

            var fillLabel = new TextBlock();
            fillLabel.Classes.Add("cf-cl");
            SetLocalisedText(fillLabel, "school.spreadsheet.cf.fill", serviceProvider);
            Grid.SetColumn(fillLabel, 0);
            fillRow.Children.Add(fillLabel);

            var fillColours = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(fillColours, 1);
            fillRow.Children.Add(fillColours);

            // These chips are fixed: the first is marked selected, and none of them is bound to
            // the rule's data.
            fillColours.Children.Add(ColourChip("brush.databar", true));
            fillColours.Children.Add(ColourChip("brush.secondary", false));
            fillColours.Children.Add(ColourChip("brush.cs5", false));

            // The two star columns split the leftover width equally between the min box and the
            // max box.
            var rangeRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,*") };
            rangeRow.Classes.Add("cf-row");
            rangeRow.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsDataBar"));
            body.Children.Add(rangeRow);

            var minLabel = new TextBlock();
            minLabel.Classes.Add("cf-cl");
            SetLocalisedText(minLabel, "school.spreadsheet.cf.min", serviceProvider);
            Grid.SetColumn(minLabel, 0);
            rangeRow.Children.Add(minLabel);

            var minBox = new Border { Margin = new Thickness(0, 0, 8, 0) };
            minBox.Classes.Add("cf-mini");
            Grid.SetColumn(minBox, 1);
            var minValue = new TextBlock();
            minValue.Bind(TextBlock.TextProperty, new ReflectionBinding("MinLabel"));
            minBox.Child = minValue;
            rangeRow.Children.Add(minBox);

            var maxLabel = new TextBlock();
            maxLabel.Classes.Add("cf-cl");
            maxLabel.Classes.Add("cf-cl-max");
            SetLocalisedText(maxLabel, "school.spreadsheet.cf.max", serviceProvider);
            Grid.SetColumn(maxLabel, 2);
            rangeRow.Children.Add(maxLabel);

            var maxBox = new Border();
            maxBox.Classes.Add("cf-mini");
            Grid.SetColumn(maxBox, 3);
            var maxValue = new TextBlock();
            maxValue.Bind(TextBlock.TextProperty, new ReflectionBinding("MaxLabel"));
            maxBox.Child = maxValue;
            rangeRow.Children.Add(maxBox);

            // The name is both set and registered in this card's scope, so a lookup of "CfRemove"
            // resolves to this card's button.
            var remove = new Border { Name = "CfRemove" };
            remove.Classes.Add("cf-remove");
            remove.Bind(Control.TagProperty, new ReflectionBinding("Id"));
            nameScope.Register("CfRemove", remove);
            remove.AddHandler(InputElement.PointerPressedEvent, view.OnRuleRemovePressed,
                RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            body.Children.Add(remove);

            var removeContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            remove.Child = removeContent;

            // A bin icon made of a lid line, a tapered body and a handle.
            var removeIcon = new Path { Data = Geometry.Parse("M5 7 h14 M7 7 l1 13 h8 l1 -13 M9 7 V5 h6 v2") };
            removeIcon.Classes.Add("cf-rm-ic");
            removeContent.Children.Add(removeIcon);

            var removeText = new TextBlock();
            SetLocalisedText(removeText, "school.spreadsheet.cf.removeRule", serviceProvider);
            removeContent.Children.Add(removeText);

            return rule;
        }

        /// <summary>The header swatch for one rule kind, shown only for that kind.</summary>
        private static Border KindSwatch(string kindClass, string visibilityPath)
        {
            var swatch = new Border();
            swatch.Classes.Add("cf-swatch");
            swatch.Classes.Add(kindClass);
            Grid.SetColumn(swatch, 1);
            swatch.Bind(Visual.IsVisibleProperty, new ReflectionBinding(visibilityPath));
            return swatch;
        }

        /// <summary>One fill-colour chip painted from a theme brush.</summary>
        private static Border ColourChip(string brushKey, bool selected)
        {
            var chip = new Border();
            chip.Classes.Add("cf-cw");
            if (selected) chip.Classes.Add("on");
            // GetResourceObservable looks up the key from the chip's position in the tree, so the
            // background appears once the chip is attached and follows later changes to the
            // resource.
            chip.Bind(Border.BackgroundProperty, chip.GetResourceObservable(brushKey));
            return chip;
        }

        private static void SetLocalisedText(TextBlock target, string key, IServiceProvider serviceProvider)
        {
            // LocExtension may return a binding, which keeps the text live when the language
            // changes, or a plain value that is set once. A null value leaves Text null.
            var value = new LocExtension(key).ProvideValue(serviceProvider);
            if (value is BindingBase binding)
                target.Bind(TextBlock.TextProperty, binding);
            else
                target.Text = value?.ToString();
        }
    }
}
