/*
 * Builds, in code, the small controls that the onboarding window's templates produce: step-dot
 * panels and dots, accent colour swatch buttons and a two-column grid. Each builder ignores its
 * service provider and returns a fresh control. Most bindings are relative to the control's own
 * data context, which is an item such as a step dot or an accent. The swatch's command instead
 * climbs to the nearest ItemsControl and takes the command from that control's
 * OnboardingViewModel.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media.Immutable;
using CompiledAvaloniaXaml;
using Meldero.Desktop.ViewModels.Onboarding;

namespace Meldero.Desktop.Views.Onboarding;

public partial class OnboardingWindow : Window
{
    private class OnboardingViewBuilders
    {
        /// <summary>
        /// Builds a one-step compiled path from the data context, read through the
        /// INotifyPropertyChanged accessor so the target updates when that property changes.
        /// </summary>
        private static CompiledBinding BindTo(IPropertyInfo property) =>
            new CompiledBinding(new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());

        // Horizontal panel holding the step dots
        public static object BuildRootPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // Template priority lets a local value set later on the panel override these defaults.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 6d, BindingPriority.Template);
            return panel;
        }

        // One step dot, styled by its state
        public static object BuildDotIndicator(IServiceProvider serviceProvider)
        {
            var dot = new Border();
            dot.Classes.Add("ob-dot");

            // The dot's state is bound twice, each time with its own converter, so the "on" and
            // "done" classes are switched independently from the same value.
            var onBinding = BindTo(XamlIlHelpers.StepDotStateInfo());
            onBinding.Converter = OnboardingConverters.DotIsOn;
            // BindClass adds the class while the binding yields true and removes it otherwise.
            dot.BindClass("on", onBinding, null);

            var doneBinding = BindTo(XamlIlHelpers.StepDotStateInfo());
            doneBinding.Converter = OnboardingConverters.DotIsDone;
            dot.BindClass("done", doneBinding, null);

            return dot;
        }

        // Horizontal panel with wider spacing
        public static object BuildSpacedPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 11d, BindingPriority.Template);
            return panel;
        }

        // Round accent colour swatch that applies its accent when clicked
        public static object BuildSwatchButton(IServiceProvider serviceProvider)
        {
            var button = new Button
            {
                Padding = new Thickness(0d, 0d, 0d, 0d),
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                BorderThickness = new Thickness(0d, 0d, 0d, 0d),
            };

            button.Bind(ToolTip.TipProperty, BindTo(XamlIlHelpers.AccentSwatchNameInfo()));

            // Level 0 picks the nearest ItemsControl ancestor, because the button's own data
            // context is the accent item and not the view model that owns the command.
            var commandPath = new CompiledBindingPathBuilder()
                .Ancestor(typeof(ItemsControl), 0)
                .Property((IPropertyInfo)StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<OnboardingViewModel>()
                .Property(XamlIlHelpers.ApplyAccentCommandInfo(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
            button.Bind(Button.CommandProperty, new CompiledBinding(commandPath));

            // The accent index goes to the command as its parameter, telling it which swatch was
            // clicked.
            button.Bind(Button.CommandParameterProperty, BindTo(XamlIlHelpers.AccentIndexInfo()));

            var swatch = new Border();
            button.Content = swatch;
            swatch.Width = 30d;
            swatch.Height = 30d;
            // A radius of 15 is half the 30 width and height, which makes the swatch a circle.
            swatch.CornerRadius = new CornerRadius(15d, 15d, 15d, 15d);
            swatch.Bind(Border.BackgroundProperty, BindTo(XamlIlHelpers.AccentFillInfo()));
            swatch.Classes.Add("accent-swatch");
            // The selected "on" class sits on the inner border, not the button, so styles must
            // target the swatch.
            swatch.BindClass("on", BindTo(XamlIlHelpers.AccentIsSelectedInfo()), null);

            return button;
        }

        // Two-column grid
        public static object BuildColumnGrid(IServiceProvider serviceProvider)
        {
            var grid = new UniformGrid();
            // Children fill the grid two per row, in order.
            grid.SetValue(UniformGrid.ColumnsProperty, 2, BindingPriority.Template);
            return grid;
        }
    }
}
