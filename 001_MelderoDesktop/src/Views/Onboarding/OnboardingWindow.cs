/*
 * Builds the first-run window entirely in code. It has a top bar with the mark and Skip, a
 * fixed-width side column holding a static calculator preview, and a main area with step dots,
 * title, body, Back and Next buttons and the three step pages. Controls bind through
 * ReflectionBinding by property name to the data context, an OnboardingViewModel. The dots,
 * swatches and mode grid take their panels and item templates from OnboardingViewBuilders. All
 * pages are built at once and shown or hidden by the view model's step flags.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Styling;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.Onboarding;
using Meldero.Desktop.ViewModels.Settings;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace Meldero.Desktop.Views.Onboarding;

/// <summary>The first-run window: a bar with Skip, the calculator preview at the side, and the
/// steps with their dots, built in code around the fragment builders.</summary>
public partial class OnboardingWindow
{
    /// <summary>
    /// Path data for the check mark, reused by the theme cards, the mode boxes and the summary's
    /// ready mark; Glyph parses it into a new geometry on each use.
    /// </summary>
    private const string Tick = "M3,8 L7,12 L14,4";

    public OnboardingWindow()
    {
        Title = "Meldero";
        Width = 960;
        Height = 640;
        Bind(BackgroundProperty, this.GetResourceObservable("brush.surface"));
        // A root service provider with no parent, handed to each fragment builder in the main
        // area.
        var sp = XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null);
        var root = new DockPanel();
        // The bar and side are docked before the main area, so the main area, the last child,
        // fills the space they leave.
        root.Children.Add(Dock(BuildBar(), Avalonia.Controls.Dock.Top));
        root.Children.Add(Dock(BuildSide(), Avalonia.Controls.Dock.Left));
        root.Children.Add(BuildMain(sp));
        Content = root;
    }

    /// <summary>Closing the window without finishing counts as Skip.</summary>
    protected override void OnClosed(EventArgs e)
    {
        // Skip runs only while the view model has not completed, so closing after finishing does
        // not run it; any other data context is ignored.
        if (DataContext is OnboardingViewModel { IsCompleted: false } vm)
            vm.SkipCommand.Execute(null);
        base.OnClosed(e);
    }

    /// <summary>
    /// Sets the attached dock and returns the same control, so calls can nest inside Children.Add.
    /// </summary>
    private static T Dock<T>(T control, Dock dock) where T : Control
    {
        DockPanel.SetDock(control, dock);
        return control;
    }

    /// <summary>
    /// Adds the classes and returns the control, keeping construction inline; with no classes
    /// given, nothing is added.
    /// </summary>
    private static T With<T>(T control, params string[] classes) where T : StyledElement
    {
        control.Classes.AddRange(classes);
        return control;
    }

    private static TextBlock Text(string? text, params string[] classes) => With(new TextBlock { Text = text }, classes);

    /// <summary>
    /// A localised form label with the ob-fl class, held to the left.
    /// </summary>
    private static TextBlock Label(string key)
    {
        var label = Text(Loc.Get(key), "ob-fl");
        label.HorizontalAlignment = HorizontalAlignment.Left;
        return label;
    }

    /// <summary>
    /// The binding is resolved by name at runtime against the block's data context, which inside an
    /// item template is the item rather than the window's view model.
    /// </summary>
    private static TextBlock Bound(string path, params string[] classes)
    {
        var block = With(new TextBlock(), classes);
        block.Bind(TextBlock.TextProperty, new ReflectionBinding(path));
        return block;
    }

    /// <summary>
    /// Parses the path data into a 14 by 14 Path that scales uniformly, with the given classes.
    /// </summary>
    private static ShapePath Glyph(string data, params string[] classes)
        => With(new ShapePath { Data = Avalonia.Media.Geometry.Parse(data), Width = 14, Height = 14, Stretch = Avalonia.Media.Stretch.Uniform }, classes);

    private static Control BuildBar()
    {
        // Four columns: the mark, the name, and a star column that pushes Skip, in column 3, to
        // the right edge.
        var bar = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"), Margin = new Thickness(14, 0) };
        bar.Children.Add(With(new Border { Child = new TextBlock { Text = "M" } }, "ob-mk"));
        var name = Text("Meldero", "ob-nm");
        name.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(name, 1);
        bar.Children.Add(name);
        var skip = With(new Button { Content = Loc.Get("onboarding.skip"), VerticalAlignment = VerticalAlignment.Center }, "ob-skip");
        skip.Bind(Button.CommandProperty, new ReflectionBinding(nameof(OnboardingViewModel.SkipCommand)));
        Grid.SetColumn(skip, 3);
        bar.Children.Add(skip);
        return With(new Border { Child = bar }, "ob-bar");
    }

    private static Control BuildSide()
    {
        // The preview is fixed text and never binds, so it shows 12 + 3 = 15 whatever state the
        // steps are in.
        var display = new StackPanel { Children = { Text("12 + 3 =", "ob-pv-expr"), Text("15", "ob-pv-res") } };
        var keys = new UniformGrid { Columns = 4, Margin = new Thickness(0, 12, 0, 0) };
        // Sixteen keys in four columns give a four by four pad; the second item of each pair is
        // the key's extra class.
        foreach (var (key, kind) in new[] { ("AC", "ut"), ("±", "ut"), ("%", "ut"), ("÷", "op"), ("7", ""), ("8", ""), ("9", ""),
                     ("×", "op"), ("4", ""), ("5", ""), ("6", ""), ("−", "op"), ("1", ""), ("2", ""), ("3", ""), ("=", "eq") })
        {
            var cap = With(new Border { Margin = new Thickness(3), Child = new TextBlock { Text = key } }, "ob-pv-k");
            // Digit keys have an empty kind, so they get only the ob-pv-k class.
            if (kind.Length > 0)
                cap.Classes.Add(kind);
            keys.Children.Add(cap);
        }
        var preview = With(new Border { Child = new StackPanel { Children = { With(new Border { Child = display }, "ob-pv-disp"), keys } } }, "ob-pv");
        var side = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Spacing = 12 };
        side.Children.Add(preview);
        var caption = Text(Loc.Get("onboarding.preview"), "ob-cap");
        caption.HorizontalAlignment = HorizontalAlignment.Center;
        side.Children.Add(caption);
        return With(new Border { Width = 340, Child = side }, "ob-side");
    }

    /// <summary>
    /// The header is docked to the top and the buttons to the bottom, with the step pages in a
    /// scroll viewer filling the middle.
    /// </summary>
    private static Control BuildMain(IServiceProvider sp)
    {
        var main = new DockPanel { Margin = new Thickness(44, 36) };

        var dots = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)OnboardingViewBuilders.BuildRootPanel(sp)),
            ItemTemplate = new FuncDataTemplate<OnboardingStepDot>((_, _) => (Control)OnboardingViewBuilders.BuildDotIndicator(sp)),
            VerticalAlignment = VerticalAlignment.Center,
        };
        dots.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding(nameof(OnboardingViewModel.Dots)));
        var stepNumber = Bound(nameof(OnboardingViewModel.StepNumber), "ob-stepno");
        var header = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 24) };
        header.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Margin = new Thickness(0, 0, 0, 18), Children = { dots, stepNumber } });
        header.Children.Add(Bound(nameof(OnboardingViewModel.Title), "ob-title"));
        header.Children.Add(Bound(nameof(OnboardingViewModel.Body), "ob-body"));
        main.Children.Add(Dock(header, Avalonia.Controls.Dock.Top));

        var back = With(new Button { Content = Loc.Get("onboarding.back"), VerticalContentAlignment = VerticalAlignment.Center }, "ob-btn-ghost");
        back.Bind(Button.CommandProperty, new ReflectionBinding(nameof(OnboardingViewModel.BackCommand)));
        // Back is hidden, not merely disabled, while CanGoBack is false.
        back.Bind(IsVisibleProperty, new ReflectionBinding(nameof(OnboardingViewModel.CanGoBack)));
        var next = With(new Button { MinWidth = 170, VerticalContentAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center }, "ob-btn-primary");
        // Next has no fixed caption; its content follows NextLabel.
        next.Bind(ContentControl.ContentProperty, new ReflectionBinding(nameof(OnboardingViewModel.NextLabel)));
        next.Bind(Button.CommandProperty, new ReflectionBinding(nameof(OnboardingViewModel.NextCommand)));
        main.Children.Add(Dock(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0), Children = { back, next },
        }, Avalonia.Controls.Dock.Bottom));

        // All three pages share one Panel and overlap. Each page shows only while its own flag is
        // true, so the view model's flags alone decide which page is seen.
        var steps = new Panel { Children = { BuildThemeStep(sp), BuildModesStep(sp), BuildSummaryStep() } };
        main.Children.Add(new ScrollViewer { Content = steps });
        return With(new Border { Child = main }, "ob-main");
    }

    /// <summary>
    /// Binds the page's visibility to the named boolean of the data context and returns the page.
    /// </summary>
    private static Control Step(Control content, string visibleWhen)
    {
        content.Bind(IsVisibleProperty, new ReflectionBinding(visibleWhen));
        return content;
    }

    private static Control BuildThemeStep(IServiceProvider sp)
    {
        var themes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        // The follow-system card has a null variant, so its sample gets no ThemeVariantScope and
        // takes the variant the window already has.
        foreach (var (theme, variant) in new[] { ("light", ThemeVariant.Light), ("dark", ThemeVariant.Dark), ("follow-system", (ThemeVariant?)null) })
        {
            var keysRow = new UniformGrid { Columns = 4, Margin = new Thickness(0, 6, 0, 0) };
            // Each card gets four sample keys; only the fourth, where i == 3, also gets the acc
            // class.
            for (var i = 0; i < 4; i++)
                keysRow.Children.Add(With(new Border { Margin = new Thickness(1) }, i == 3 ? ["ob-theme-key", "acc"] : ["ob-theme-key"]));
            Control sample = new StackPanel { Children = { With(new Border { Child = new TextBlock { Text = "15" } }, "ob-theme-scr"), keysRow } };
            if (variant is not null)
                sample = new ThemeVariantScope { RequestedThemeVariant = variant, Child = sample };
            var label = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            // Any theme string other than light or dark falls to the follow-system label.
            label.Children.Add(new TextBlock
            {
                Text = Loc.Get(theme switch
                {
                    "light" => "settings.appearance.theme.light",
                    "dark" => "settings.appearance.theme.dark",
                    _ => "settings.appearance.theme.followSystem",
                }),
            });
            var check = Glyph(Tick, "ob-theme-ck");
            Grid.SetColumn(check, 1);
            label.Children.Add(check);
            // The card passes its theme string, such as "dark", as the parameter of
            // ApplyThemeCommand.
            var card = With(new Button
            {
                Width = 150,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                CommandParameter = theme,
                Content = new StackPanel { Children = { sample, With(new Border { Child = label }, "ob-theme-lbl") } },
            }, "ob-theme");
            card.Bind(Button.CommandProperty, new ReflectionBinding(nameof(OnboardingViewModel.ApplyThemeCommand)));
            // The card carries the on class when EnumEqualsConverter, given Theme and this card's
            // string, yields true.
            card.BindClass("on", new ReflectionBinding(nameof(OnboardingViewModel.Theme))
                { Converter = EnumEqualsConverter.Instance, ConverterParameter = theme }, null);
            themes.Children.Add(card);
        }

        var swatches = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)OnboardingViewBuilders.BuildSpacedPanel(sp)),
            ItemTemplate = new FuncDataTemplate<AccentSwatch>((_, _) => (Control)OnboardingViewBuilders.BuildSwatchButton(sp)),
        };
        // Swatch items use the spaced panel and the swatch button from OnboardingViewBuilders.
        swatches.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding(nameof(OnboardingViewModel.AccentSwatches)));
        var page = new StackPanel { Spacing = 12 };
        page.Children.Add(Label("onboarding.theme"));
        page.Children.Add(themes);
        page.Children.Add(Text(Loc.Get("onboarding.accent"), "ob-acc-lab"));
        page.Children.Add(swatches);
        return Step(page, nameof(OnboardingViewModel.IsThemeStep));
    }

    private static Control BuildModesStep(IServiceProvider sp)
    {
        var modes = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)OnboardingViewBuilders.BuildColumnGrid(sp)),
            ItemTemplate = new FuncDataTemplate<OnboardingModeChoice>((choice, _) =>
            {
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
                // The template may receive a null choice, so the icon falls back to the path M0,0.
                var icon = With(new Border { Child = Glyph(choice?.Glyph ?? "M0,0") }, "ob-mi");
                row.Children.Add(icon);
                var titles = new StackPanel { Margin = new Thickness(12, 0), VerticalAlignment = VerticalAlignment.Center };
                // These bindings resolve against the choice, which is the template's data context.
                titles.Children.Add(Bound(nameof(OnboardingModeChoice.Title), "ob-mt-t"));
                titles.Children.Add(Bound(nameof(OnboardingModeChoice.Description), "ob-mt-ds"));
                Grid.SetColumn(titles, 1);
                row.Children.Add(titles);
                var box = With(new Border { Child = Glyph(Tick) }, "ob-chk");
                Grid.SetColumn(box, 2);
                row.Children.Add(box);
                var button = With(new Button
                {
                    Content = row, Margin = new Thickness(0, 0, 10, 10),
                    HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
                }, "ob-mode");
                // The on class follows the choice's IsChosen flag.
                button.BindClass("on", new ReflectionBinding(nameof(OnboardingModeChoice.IsChosen)), null);
                // The path "." passes the choice itself as the command parameter.
                button.Bind(Button.CommandParameterProperty, new ReflectionBinding("."));
                // The button's data context is the choice, so the command is looked up on the data
                // context of the nearest ItemsControl ancestor. That ancestor is the modes list,
                // whose data context is the view model.
                button.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.ToggleModeCommand")
                    { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) } });
                return button;
            }),
        };
        modes.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding(nameof(OnboardingViewModel.Modes)));
        var page = new StackPanel { Spacing = 12 };
        page.Children.Add(Label("onboarding.modes"));
        page.Children.Add(modes);
        return Step(page, nameof(OnboardingViewModel.IsModesStep));
    }

    private static Control BuildSummaryStep()
    {
        var rows = new StackPanel();
        foreach (var (key, path) in new[] { ("onboarding.summary.theme", nameof(OnboardingViewModel.SummaryTheme)),
                     ("onboarding.summary.accent", nameof(OnboardingViewModel.SummaryAccent)),
                     ("onboarding.summary.modes", nameof(OnboardingViewModel.SummaryModes)) })
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            row.Children.Add(Text(Loc.Get(key), "sk"));
            var value = Bound(path, "sv");
            Grid.SetColumn(value, 1);
            row.Children.Add(value);
            // Count is read before the row is added, so only the first row gets the extra first
            // class.
            rows.Children.Add(With(new Border { Child = row }, rows.Children.Count == 0 ? ["ob-srow", "first"] : ["ob-srow"]));
        }
        var page = new StackPanel { Spacing = 16 };
        // A check mark above the summary box, aligned left.
        page.Children.Add(With(new Border { Child = Glyph(Tick), HorizontalAlignment = HorizontalAlignment.Left }, "ob-ready-mark"));
        page.Children.Add(With(new Border { Child = rows }, "ob-summary"));
        return Step(page, nameof(OnboardingViewModel.IsSummaryStep));
    }

    /// <summary>The property infos the fragment builders bind through.</summary>
    private static class XamlIlHelpers
    {
        /// <summary>
        /// Wraps a typed getter as a ClrPropertyInfo with no setter, so every info here is
        /// read-only; an owner of another type makes the cast throw.
        /// </summary>
        private static IPropertyInfo Info<TOwner, TValue>(string name, Func<TOwner, TValue> get)
            => new ClrPropertyInfo(name, o => get((TOwner)o), null, typeof(TValue));

        public static IPropertyInfo StepDotStateInfo() => Info<OnboardingStepDot, OnboardingDotState>(nameof(OnboardingStepDot.State), d => d.State);

        public static IPropertyInfo AccentSwatchNameInfo() => Info<AccentSwatch, string>(nameof(AccentSwatch.Name), s => s.Name);

        public static IPropertyInfo AccentIndexInfo() => Info<AccentSwatch, int>(nameof(AccentSwatch.Index), s => s.Index);

        /// <summary>
        /// Fill is typed as SolidColorBrush, so a binding target gets the brush object itself.
        /// </summary>
        public static IPropertyInfo AccentFillInfo() => Info<AccentSwatch, Avalonia.Media.SolidColorBrush>(nameof(AccentSwatch.Fill), s => s.Fill);

        public static IPropertyInfo AccentIsSelectedInfo() => Info<AccentSwatch, bool>(nameof(AccentSwatch.IsSelected), s => s.IsSelected);

        /// <summary>
        /// Exposes ApplyAccentCommand typed as ICommand, read from the window's view model rather
        /// than from a swatch.
        /// </summary>
        public static IPropertyInfo ApplyAccentCommandInfo()
            => Info<OnboardingViewModel, System.Windows.Input.ICommand>(nameof(OnboardingViewModel.ApplyAccentCommand), v => v.ApplyAccentCommand);
    }
}
