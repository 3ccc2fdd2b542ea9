using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Meldero.Desktop.Controls.Geometry;
#if PRINT_LEAF
using Meldero.Desktop.Controls.School;
#endif
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.School;
#if PRINT_LEAF
using Meldero.Desktop.ViewModels.School.Apparatus;
#endif
using Meldero.Desktop.ViewModels.School.Geometry;
using Meldero.Engine.Leibniz.Geometry;

namespace Meldero.Desktop.Views.School;

public sealed partial class SchoolGeometryView : UserControl
{
    public SchoolGeometryView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Styles.Add(GeometryStyles());
    }

    /// <summary>
    /// The tree is built in code rather than markup. The grid columns are, in order: the 60-wide
    /// palette strip, the training panel (Auto, so it takes no width while hidden), the workspace
    /// (*), and the 290-wide side panel. The flyout is added to the root panel after the grid so
    /// that it draws over the grid. The name scope is attached and completed only after every
    /// Register call, so lookups by name see all the registered controls.
    /// </summary>
    private void InitializeComponent()
    {
        var names = new NameScope();

        var root = new Panel();
        Content = root;

        var main = new Grid { ColumnDefinitions = new ColumnDefinitions("60,Auto,*,290") };
        root.Children.Add(main);
        main.Children.Add(BuildPaletteStrip());
        main.Children.Add(BuildTrainingPanel());
        main.Children.Add(BuildWorkspace(names));
        main.Children.Add(BuildSidePanel());

        root.Children.Add(BuildPaletteFlyout());

        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    private Control BuildPaletteStrip()
    {
        // The strip and the flyout both list Groups, each with its own item template, so the two
        // stay in step with one collection.
        var groups = new ItemsControl { Margin = new Thickness(0, 6, 0, 6), ItemTemplate = Template(BuildPaletteStripGroup) };
        BindPath(groups, ItemsControl.ItemsSourceProperty, "Groups");

        var strip = new Border
        {
            Classes = { "gpal-strip" },
            Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = groups,
            },
        };
        Grid.SetColumn(strip, 0);
        return strip;
    }

    private Control BuildTrainingPanel()
    {
        var title = new TextBlock { Classes = { "gtrain-title" } };
        Grid.SetColumn(title, 0);
        BindLoc(title, TextBlock.TextProperty, "school.geometry.trainingMode");

        var nav = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        Grid.SetColumn(nav, 1);
        nav.Children.Add(CommandButton("gtrain-nav", "school.geometry.prev", "school.geometry.prevTip", "TrainingPreviousCommand"));
        nav.Children.Add(CommandButton("gtrain-nav", "school.geometry.next", "school.geometry.nextTip", "TrainingNextCommand"));

        var header = new Border
        {
            Classes = { "gtrain-header" },
            Child = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { title, nav } },
        };
        DockPanel.SetDock(header, Dock.Top);

        var checkCaption = new TextBlock { FontSize = 10, FontWeight = FontWeight.SemiBold, Margin = new Thickness(8, 0, 8, 6) };
        BindLoc(checkCaption, TextBlock.TextProperty, "school.geometry.checkAProperty");
        BindResource(checkCaption, TextBlock.ForegroundProperty, "brush.ink.dim");

        var check = new StackPanel { Spacing = 0 };
        check.Children.Add(checkCaption);
        check.Children.Add(RelationButton("school.geometry.relationCollinear", GeoRelationKind.Collinear));
        check.Children.Add(RelationButton("school.geometry.relationParallel", GeoRelationKind.Parallel));
        check.Children.Add(RelationButton("school.geometry.relationPerpendicular", GeoRelationKind.Perpendicular));
        check.Children.Add(RelationButton("school.geometry.relationConcurrent", GeoRelationKind.Concurrent));
        check.Children.Add(RelationButton("school.geometry.relationEqualLength", GeoRelationKind.EqualLength));
        check.Children.Add(RelationButton("school.geometry.relationPointOnObject", GeoRelationKind.PointOnObject));
        // Both verdicts bind the same RelationIsTrue and RelationText. Only the converter differs,
        // so at most one of the "yes" and "no" cards is shown. The outcome string is added as a
        // style class to tell them apart.
        check.Children.Add(Verdict("yes", new Thickness(8, 6, 8, 0), GeometryConverters.RelationTrue, "brush.geo.green"));
        check.Children.Add(Verdict("no", new Thickness(8, 4, 8, 0), GeometryConverters.RelationFalse, "brush.accent"));

        var explainTitle = new TextBlock { Classes = { "gexplain-ttl" } };
        BindPath(explainTitle, TextBlock.TextProperty, "RelationExplanationTitle");
        var explainBody = new TextBlock { Classes = { "gexplain-body" } };
        BindPath(explainBody, TextBlock.TextProperty, "RelationExplanation");
        var explain = new Border
        {
            Classes = { "gexplain" },
            Margin = new Thickness(8, 8, 8, 0),
            Child = new StackPanel { Spacing = 0, Children = { explainTitle, explainBody } },
        };
        BindPath(explain, Visual.IsVisibleProperty, "RelationExplanation", GeometryConverters.IsNotNullOrEmpty);
        check.Children.Add(explain);

        var hintText = new TextBlock { Classes = { "ghint-tip-text" } };
        BindLoc(hintText, TextBlock.TextProperty, "school.geometry.dragInvariantHint");
        check.Children.Add(new Border { Classes = { "ghint-tip" }, Margin = new Thickness(8, 8, 8, 0), Child = hintText });

        var footer = new Border { Padding = new Thickness(8), BorderThickness = new Thickness(0, 1, 0, 0), Child = check };
        DockPanel.SetDock(footer, Dock.Bottom);
        BindResource(footer, Border.BorderBrushProperty, "brush.line");

        var steps = new ItemsControl { Margin = new Thickness(0, 4, 0, 4), ItemTemplate = Template(BuildTrainingStep) };
        BindPath(steps, ItemsControl.ItemsSourceProperty, "TrainingSteps");

        var panel = new Border
        {
            Width = 360,
            Classes = { "gtrain" },
            Child = new DockPanel
            {
                Children =
                {
                    header,
                    footer,
                    new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = steps },
                },
            },
        };
        Grid.SetColumn(panel, 1);
        // The Auto column collapses when this panel is hidden. The panel's Width of 360 then only
        // applies while training mode is on.
        BindPath(panel, Visual.IsVisibleProperty, "TrainingMode");
        return panel;
    }

    private Control BuildWorkspace(NameScope names)
    {
        var title = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        };
        BindLoc(title, TextBlock.TextProperty, "school.geometry.title");
        BindResource(title, TextBlock.ForegroundProperty, "brush.ink");
        var zoom = new TextBlock { Classes = { "ghd-zoom" } };
        BindPath(zoom, TextBlock.TextProperty, "ZoomPercentText");
        var caption = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 0,
            Children = { title, zoom },
        };
        Grid.SetColumn(caption, 0);

        var tools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        Grid.SetColumn(tools, 1);
        tools.Children.Add(HeaderToggle("ShowGrid", "school.geometry.grid", "ToggleGridCommand", "school.geometry.gridTip"));
        tools.Children.Add(HeaderToggle("ShowAxes", "school.geometry.axes", "ToggleAxesCommand", "school.geometry.axesTip"));
        tools.Children.Add(HeaderToggle("SnapEnabled", "school.geometry.snap", "ToggleSnapCommand", "school.geometry.snapTip"));
        tools.Children.Add(Separator());
        tools.Children.Add(HistoryButton("school.geometry.undo", "CanUndo", "UndoCommand", "school.geometry.undoTip"));
        tools.Children.Add(HistoryButton("school.geometry.redo", "CanRedo", "RedoCommand", "school.geometry.redoTip"));
        tools.Children.Add(Separator());
        tools.Children.Add(ViewButton("-", "ZoomOutCommand", "school.geometry.zoomOutTip"));
        tools.Children.Add(ViewButton("+", "ZoomInCommand", "school.geometry.zoomInTip"));
        tools.Children.Add(ViewButton("1:1", "ResetViewCommand", "school.geometry.resetViewTip"));
        tools.Children.Add(Separator());

        var training = new ToggleSwitch { Classes = { "pill-switch" }, Margin = new Thickness(4, 0, 4, 0) };
        // Off and on content use the same key, so the switch label stays the same in both states.
        // Only the TrainingMode binding changes.
        BindPath(training, ToggleSwitch.IsCheckedProperty, "TrainingMode");
        BindLoc(training, ToggleSwitch.OffContentProperty, "school.geometry.trainingToggle");
        BindLoc(training, ToggleSwitch.OnContentProperty, "school.geometry.trainingToggle");
        BindLoc(training, ToolTip.TipProperty, "school.geometry.trainingToggleTip");
        tools.Children.Add(training);

        var header = new Border
        {
            Classes = { "ghead" },
            Child = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { caption, tools } },
        };
        DockPanel.SetDock(header, Dock.Top);

        var canvas = new GeometryCanvas { Name = "Canvas" };
        // The "Canvas" name must match the lookup in OnVmPropertyChanged. If it were renamed in
        // only one place, that FindControl would return null and the dim filter would silently
        // never be applied.
        names.Register("Canvas", canvas);
        BindPath(canvas, GeometryCanvas.SceneProperty, "Scene");
        BindPath(canvas, GeometryCanvas.RenderVersionProperty, "RenderVersion");
        BindPath(canvas, GeometryCanvas.SelectedIdsProperty, "SelectedIds");
        BindPath(canvas, GeometryCanvas.HoverIdProperty, "HoverId");
        BindPath(canvas, GeometryCanvas.DragIdProperty, "DragId");
        BindPath(canvas, GeometryCanvas.ShowGridProperty, "ShowGrid");
        BindPath(canvas, GeometryCanvas.ShowAxesProperty, "ShowAxes");
        BindPath(canvas, GeometryCanvas.ShowLegendProperty, "ShowLegend");
        BindPath(canvas, GeometryCanvas.SnapEnabledProperty, "SnapEnabled");
        BindPath(canvas, GeometryCanvas.PanModeProperty, "PanMode");
        BindPath(canvas, GeometryCanvas.PreviewProperty, "Preview");
        BindPath(canvas, GeometryCanvas.BranchTargetsProperty, "BranchTargets");
        BindPath(canvas, GeometryCanvas.ChipsProperty, "Chips");
        BindPath(canvas, GeometryCanvas.SnapMarkerProperty, "SnapMarker");
        BindResource(canvas, GeometryCanvas.PaperBrushProperty, "brush.paper");
        BindResource(canvas, GeometryCanvas.LineBrushProperty, "brush.paper.line");
        BindResource(canvas, GeometryCanvas.AxisBrushProperty, "brush.ink.dim");
        BindResource(canvas, GeometryCanvas.InkBrushProperty, "brush.ink");
        BindResource(canvas, GeometryCanvas.InkDimBrushProperty, "brush.ink.dim");
        BindResource(canvas, GeometryCanvas.SurfaceBrushProperty, "brush.surface");
        BindResource(canvas, GeometryCanvas.AccentBrushProperty, "brush.accent");
        BindResource(canvas, GeometryCanvas.AccentSoftBrushProperty, "brush.accent.soft");
        BindResource(canvas, GeometryCanvas.GeoBlueBrushProperty, "brush.geo.blue");
        BindResource(canvas, GeometryCanvas.GeoGreenBrushProperty, "brush.geo.green");
        BindResource(canvas, GeometryCanvas.GeoFillBrushProperty, "brush.geo.fill");

        var stage = new Panel();
        stage.Children.Add(canvas);

        var promptTitle = new TextBlock { FontSize = 12.5, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        BindPath(promptTitle, TextBlock.TextProperty, "PromptTitle");
        BindResource(promptTitle, TextBlock.ForegroundProperty, "brush.ink");
        var promptStep = new TextBlock { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
        BindPath(promptStep, TextBlock.TextProperty, "PromptStep");
        BindResource(promptStep, TextBlock.ForegroundProperty, "brush.ink.dim");
        var prompt = new Border
        {
            Classes = { "g-prompt" },
            ZIndex = 20,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 14, 0, 0),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { promptTitle, promptStep },
            },
        };
        BindPath(prompt, Visual.IsVisibleProperty, "PromptVisible");
        stage.Children.Add(prompt);

        var errorText = new TextBlock { FontSize = 12 };
        BindPath(errorText, TextBlock.TextProperty, "ToolError");
        BindResource(errorText, TextBlock.ForegroundProperty, "brush.accent");
        var error = new Border
        {
            Classes = { "g-error" },
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 12, 0, 0),
            Child = errorText,
        };
        BindPath(error, Visual.IsVisibleProperty, "ToolError", GeometryConverters.IsNotNullOrEmpty);
        stage.Children.Add(error);

        var hintText = new TextBlock { FontSize = 12 };
        BindPath(hintText, TextBlock.TextProperty, "StatusHint");
        BindResource(hintText, TextBlock.ForegroundProperty, "brush.ink.dim");
        var hint = new Border
        {
            Classes = { "g-hint" },
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 16),
            Child = hintText,
        };
        BindPath(hint, Visual.IsVisibleProperty, "StatusHint", GeometryConverters.IsNotNullOrEmpty);
        stage.Children.Add(hint);

        var entryLabel = new TextBlock { Classes = { "g-entry-label" }, Name = "EntryLabel", VerticalAlignment = VerticalAlignment.Center };
        // EntryLabel, EntryBox and EntryCard are registered so they can be found by name. The
        // card's visibility comes from the PendingEntry binding, not from code-behind.
        names.Register("EntryLabel", entryLabel);
        BindLoc(entryLabel, TextBlock.TextProperty, "school.geometry.entryValueLabel");
        var entryBox = new TextBox { Classes = { "g-entry-box" }, Name = "EntryBox", PlaceholderText = "0" };
        names.Register("EntryBox", entryBox);
        // Enter in the box commits the entry without needing the confirm button.
        entryBox.KeyDown += OnEntryKeyDown;
        BindPath(entryBox, TextBox.TextProperty, "EntryText");
        var confirm = new Button { Padding = new Thickness(10, 5, 10, 5), CornerRadius = new CornerRadius(4), FontSize = 12 };
        BindResource(confirm, TemplatedControl.BackgroundProperty, "brush.accent");
        BindResource(confirm, TemplatedControl.ForegroundProperty, "brush.on.accent");
        BindLoc(confirm, ContentControl.ContentProperty, "school.geometry.entryConfirm");
        confirm.Click += OnEntryConfirmClick;
        var entryCard = new Border
        {
            Classes = { "g-entry" },
            Name = "EntryCard",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 48),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { entryLabel, entryBox, confirm },
            },
        };
        names.Register("EntryCard", entryCard);
        // The card is visible only while the converter reports a pending entry. Because of this,
        // the confirm button can only be clicked while an entry is pending, even though its
        // handler does not check.
        BindPath(entryCard, Visual.IsVisibleProperty, "PendingEntry", GeometryConverters.HasPendingEntry);
        stage.Children.Add(entryCard);

        var readoutLabel = new TextBlock { Classes = { "g-readout-lab" } };
        BindPath(readoutLabel, TextBlock.TextProperty, "ReadoutLabel");
        var readoutValue = new TextBlock { Classes = { "g-readout-val" } };
        BindPath(readoutValue, TextBlock.TextProperty, "ReadoutCoordinates");
        var readout = new Border
        {
            Classes = { "g-readout" },
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 14, 16, 0),
            Child = new StackPanel { Spacing = 2, Children = { readoutLabel, readoutValue } },
        };
        BindPath(readout, Visual.IsVisibleProperty, "ShowReadout");
        stage.Children.Add(readout);

        var branchList = new ItemsControl { ItemTemplate = Template(BuildBranchTarget) };
        BindPath(branchList, ItemsControl.ItemsSourceProperty, "BranchTargets");
        var branch = new Border
        {
            Classes = { "g-branch" },
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0),
            Child = new StackPanel
            {
                Spacing = 0,
                Children = { Caption("school.geometry.pickAPoint", new Thickness(0, 0, 0, 6)), branchList },
            },
        };
        // The branch picker appears only when BranchTargets has items. The same collection also
        // feeds the canvas at 213, so the list and the on-canvas targets show the same set.
        BindPath(branch, Visual.IsVisibleProperty, "BranchTargets", GeometryConverters.HasItems);
        stage.Children.Add(branch);

        var workspace = new DockPanel { Children = { header, stage } };
        Grid.SetColumn(workspace, 2);
        return workspace;
    }

    private Control BuildSidePanel()
    {
        var inspectorTitle = new TextBlock { Classes = { "gpanel-insp-title" } };
        BindPath(inspectorTitle, TextBlock.TextProperty, "InspectorTitle");
        var inspectorType = new TextBlock { Classes = { "gpanel-insp-type" } };
        BindPath(inspectorType, TextBlock.TextProperty, "InspectorTypeLine");
        BindPath(inspectorType, Visual.IsVisibleProperty, "InspectorTypeLine", GeometryConverters.IsNotNullOrEmpty);
        var inspector = new ItemsControl { Margin = new Thickness(0, 6, 0, 0), ItemTemplate = Template(BuildInspectorRow) };
        BindPath(inspector, ItemsControl.ItemsSourceProperty, "Inspector");
        // The leading "!" inverts InspectorEmpty, so the rows hide when there is nothing to
        // inspect while the title lines stay visible.
        BindPath(inspector, Visual.IsVisibleProperty, "!InspectorEmpty");
        var saveTransform = new Button
        {
            Classes = { "gsaved-apply" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
        };
        BindLoc(saveTransform, ContentControl.ContentProperty, "school.geometry.saveAsTransform");
        BindPath(saveTransform, Visual.IsVisibleProperty, "CanSaveSelectedTransform");
        BindLoc(saveTransform, ToolTip.TipProperty, "school.geometry.saveAsTransformTip");
        BindPath(saveTransform, Button.CommandProperty, "SaveSelectedTransformCommand");
        var inspectorHeader = new Border
        {
            Classes = { "gpanel-insp-header" },
            Child = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    Caption("school.geometry.inspector", new Thickness(0, 0, 0, 6)),
                    inspectorTitle,
                    inspectorType,
                    inspector,
                    saveTransform,
                },
            },
        };
        DockPanel.SetDock(inspectorHeader, Dock.Top);

        var saved = new ItemsControl { Margin = new Thickness(0, 2, 0, 0), ItemTemplate = Template(BuildSavedTransform) };
        BindPath(saved, ItemsControl.ItemsSourceProperty, "SavedTransforms");
        var savedHeader = new Border
        {
            Classes = { "gpanel-insp-header" },
            Child = new StackPanel { Spacing = 0, Children = { Caption("school.geometry.savedTransforms", default), saved } },
        };
        DockPanel.SetDock(savedHeader, Dock.Top);
        BindPath(savedHeader, Visual.IsVisibleProperty, "HasSavedTransforms");

        var tapeText = new TextBlock { Classes = { "gpanel-tape-text" } };
        BindPath(tapeText, TextBlock.TextProperty, "TapeLine");
        BindPath(tapeText, Visual.IsVisibleProperty, "TapeLine", GeometryConverters.IsNotNullOrEmpty);
        var push = CommandButton("gpush", "school.geometry.pushWorking", "school.geometry.pushWorkingTip", "PushWorkingCommand");
        var pushedList = new ItemsControl { ItemTemplate = Template(BuildPushedWorkingLine) };
        BindPath(pushedList, ItemsControl.ItemsSourceProperty, "PushedWorking");
        var pushed = new StackPanel
        {
            Spacing = 0,
            Margin = new Thickness(0, 11, 0, 0),
            Children = { Caption("school.geometry.showWorkingPushed", new Thickness(0, 0, 0, 4)), pushedList },
        };
        BindPath(pushed, Visual.IsVisibleProperty, "ShowPushedWorking");
        var tape = new Border
        {
            Classes = { "gpanel-tape" },
            Child = new StackPanel
            {
                Spacing = 0,
                Children = { Caption("school.geometry.tapeLine", new Thickness(0, 0, 0, 6)), tapeText, push, pushed },
            },
        };
        DockPanel.SetDock(tape, Dock.Bottom);

        var objectsTitle = new TextBlock { Classes = { "gpanel-obj-title" } };
        Grid.SetColumn(objectsTitle, 0);
        BindLoc(objectsTitle, TextBlock.TextProperty, "school.geometry.objects");
        var delete = new Button { Classes = { "ghd-tog" } };
        Grid.SetColumn(delete, 1);
        BindLoc(delete, ContentControl.ContentProperty, "school.geometry.delete");
        BindPath(delete, InputElement.IsEnabledProperty, "HasSelection");
        BindLoc(delete, ToolTip.TipProperty, "school.geometry.deleteTip");
        BindPath(delete, Button.CommandProperty, "DeleteSelectedCommand");
        var objectsHeader = new Border
        {
            Classes = { "gpanel-obj-header" },
            Child = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { objectsTitle, delete } },
        };
        DockPanel.SetDock(objectsHeader, Dock.Top);

        var objects = new ItemsControl { ItemTemplate = Template(BuildObjectRow) };
        BindPath(objects, ItemsControl.ItemsSourceProperty, "Objects");

        // DockPanel docks its children in order, so the two top headers, then the bottom tape,
        // then the objects header claim their space first. With LastChildFill, the object list's
        // ScrollViewer gets whatever height remains and scrolls within it.
        var panel = new Border
        {
            Classes = { "gpanel" },
            Child = new DockPanel
            {
                LastChildFill = true,
                Children =
                {
                    inspectorHeader,
                    savedHeader,
                    tape,
                    objectsHeader,
                    new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = objects },
                },
            },
        };
        Grid.SetColumn(panel, 3);
        return panel;
    }

    /// <summary>
    /// The flyout is not part of the grid. Its left margin of 60 matches the strip column, so it
    /// opens just to the right of the strip. ZIndex 10 keeps it above the workspace, and the prompt
    /// at ZIndex 20 sits above both.
    /// </summary>
    private Control BuildPaletteFlyout()
    {
        var groups = new ItemsControl { ItemTemplate = Template(BuildPaletteFlyoutGroup) };
        BindPath(groups, ItemsControl.ItemsSourceProperty, "Groups");

        var flyout = new Border
        {
            Classes = { "gpal-flyout" },
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 230,
            Margin = new Thickness(60, 0, 0, 0),
            ZIndex = 10,
            VerticalAlignment = VerticalAlignment.Stretch,
            // No background, so clicks beside the open group fall through to the canvas.
            Child = new ScrollViewer { Background = null, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = groups },
        };
        // The "!" prefix negates TrainingMode, so the flyout shows only when the training panel
        // (bound to TrainingMode at 146) is hidden. The two are never visible together.
        BindPath(flyout, Visual.IsVisibleProperty, "!TrainingMode");
        return flyout;
    }

    private static TextBlock Caption(string key, Thickness margin)
    {
        var caption = new TextBlock { Classes = { "gpanel-cap" }, Margin = margin };
        BindLoc(caption, TextBlock.TextProperty, key);
        return caption;
    }

    private static Button CommandButton(string cssClass, string contentKey, string tipKey, string commandPath)
    {
        var button = new Button { Classes = { cssClass } };
        BindLoc(button, ContentControl.ContentProperty, contentKey);
        BindLoc(button, ToolTip.TipProperty, tipKey);
        BindPath(button, Button.CommandProperty, commandPath);
        return button;
    }

    private static Button RelationButton(string contentKey, GeoRelationKind kind)
    {
        var button = new Button { Classes = { "gtrain-rel" } };
        BindLoc(button, ContentControl.ContentProperty, contentKey);
        BindPath(button, Button.CommandProperty, "CheckRelationCommand");
        // Each relation button carries its GeoRelationKind as the parameter of the shared
        // CheckRelationCommand, so a single command handles all six checks.
        button.CommandParameter = kind;
        return button;
    }

    private static Border Verdict(string outcome, Thickness margin, IValueConverter converter, string textBrush)
    {
        var text = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
        BindPath(text, TextBlock.TextProperty, "RelationText");
        BindResource(text, TextBlock.ForegroundProperty, textBrush);
        var disclaimer = new TextBlock { FontSize = 10 };
        BindPath(disclaimer, TextBlock.TextProperty, "RelationDisclaimer");
        BindResource(disclaimer, TextBlock.ForegroundProperty, "brush.ink.dim");

        var verdict = new Border
        {
            Classes = { "gtrain-verdict", outcome },
            Margin = margin,
            Child = new StackPanel { Spacing = 2, Children = { text, disclaimer } },
        };
        BindPath(verdict, Visual.IsVisibleProperty, "RelationIsTrue", converter);
        return verdict;
    }

    private static Button HeaderToggle(string statePath, string contentKey, string commandPath, string tipKey)
    {
        var button = new Button { Classes = { "ghd-tog" } };
        // The "on" class follows the bound state, so styles can highlight active toggles. Clicking
        // still goes through the command; the button itself never flips the flag.
        button.BindClass("on", new ReflectionBinding(statePath), null!);
        BindLoc(button, ContentControl.ContentProperty, contentKey);
        BindPath(button, Button.CommandProperty, commandPath);
        BindLoc(button, ToolTip.TipProperty, tipKey);
        return button;
    }

    private static Button HistoryButton(string contentKey, string enabledPath, string commandPath, string tipKey)
    {
        var button = new Button { Classes = { "ghd-tog" } };
        BindLoc(button, ContentControl.ContentProperty, contentKey);
        BindPath(button, InputElement.IsEnabledProperty, enabledPath);
        BindPath(button, Button.CommandProperty, commandPath);
        BindLoc(button, ToolTip.TipProperty, tipKey);
        return button;
    }

    private static Button ViewButton(string content, string commandPath, string tipKey)
    {
        var button = new Button { Classes = { "ghd-tog" }, Content = content };
        BindPath(button, Button.CommandProperty, commandPath);
        BindLoc(button, ToolTip.TipProperty, tipKey);
        return button;
    }

    private static Border Separator()
    {
        var separator = new Border { Width = 1, Margin = new Thickness(6, 8, 6, 8) };
        BindResource(separator, Border.BackgroundProperty, "brush.line");
        return separator;
    }

    /// <summary>
    /// The item argument is ignored, and a fresh control tree is built for each item. The item's
    /// bindings then resolve against the DataContext the ItemsControl gives each generated
    /// container.
    /// </summary>
    private static IDataTemplate Template(Func<Control> build) => new FuncDataTemplate<object>((_, _) => build());

    /// <summary>
    /// Paths are resolved by reflection at runtime against the DataContext. A misspelled path
    /// produces no compile error, only a binding that never yields a value. A leading "!" in the
    /// path negates a boolean.
    /// </summary>
    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path, IValueConverter? converter = null)
        => target.Bind(property, new ReflectionBinding(path) { Converter = converter });

    /// <summary>
    /// Binding to the resource observable, rather than reading the resource once, lets the brush
    /// follow later resource changes such as a theme switch. The lookup starts from the target
    /// control, so a resource defined closer to that control is found first.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));

    private static void BindLoc(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // ProvideValue is given no service provider. The result may be a binding, which stays live
        // for changes of language, or a plain value, which is set once.
        var value = new LocExtension(key).ProvideValue(null!);
        if (value is BindingBase binding) target.Bind(property, binding);
        else target.SetValue(property, value);
    }

    private void OnEntryKeyDown(object? sender, KeyEventArgs e)
    {
        // Both Enter and Return are accepted. Handled is set only when a commit actually runs, so
        // other keys and Enter with no pending entry pass through unchanged.
        if ((e.Key == Key.Enter || e.Key == Key.Return) && DataContext is SchoolGeometryViewModel vm
                                                        && vm.PendingEntry is not null)
        { vm.CommitPendingEntryCommand.Execute(null); e.Handled = true; }
    }

    private void OnEntryConfirmClick(object? sender, RoutedEventArgs e)
    {
        // PendingEntry is not checked here; the command is run whenever a view model is present.
        if (DataContext is SchoolGeometryViewModel vm) vm.CommitPendingEntryCommand.Execute(null);
    }

#if PRINT_LEAF // The print leaf (PrintLeafEventArgs, the chart copies) is not in this program.
    /// <summary>Opening the leaf print — draw the chart's blank copy of the current object
    /// onto the page canvas. Only when there's something to draw (<c>CanDrawOnChart</c>) and
    /// the copy canvas exists; otherwise the stepper opens plain (its contents still print).</summary>
    private void OnPrintChartClick(object? sender, RoutedEventArgs e)
    {
        // Only print-leaf events are acted on. Any other routed args leave the print untouched.
        if (e is not PrintLeafEventArgs leaf) return;
        // The chart copy is drawn only when the view model says there is something to draw. The
        // canvas and the cell are both looked up on the leaf's paper.
        if (DataContext is not SchoolGeometryViewModel { CanDrawOnChart: true } vm) return;
        if (leaf.Paper.FindControl<GeometryCanvas>("ChartCopyCanvas") is { } copy)
            copy.ApplyPrintSkin(vm.DocumentScene.ToPrintCopy(), vm.CopyBrushes());
        // The column spacing is set whether or not the copy canvas was found, so the cell layout
        // is the same in both cases.
        if (leaf.Paper.FindControl<Grid>("ChartCopyCell") is { } cell) cell.ColumnSpacing = 14.0;
    }

    private void OnParallaxPrintChartClick(object? sender, RoutedEventArgs e)
    {
        // The property pattern also requires a non-null Paper, so both lookups below can use it
        // directly. Here the canvas and the cell are both looked up on the paper.
        if (e is not PrintLeafEventArgs { Paper: { } paper }) return;
        if (DataContext is not SchoolGeometryViewModel { CanDrawParallaxOnChart: true } vm) return;
        if (paper.FindControl<GeometryCanvas>("ParallaxCopyCanvas") is { } copy)
            copy.ApplyPrintSkin(vm.ParallaxDocumentScene.ToPrintCopy(), vm.CopyBrushes());
        // The same 14.0 spacing as the plain chart print keeps both leaf layouts alike.
        if (paper.FindControl<Grid>("ChartCopyCell") is { } cell) cell.ColumnSpacing = 14.0;
    }

#endif

    /// <summary>
    /// The handler is detached from the old view model before the new one is stored. Otherwise a
    /// replaced view model would keep pushing filter changes into this view, and reassigning a
    /// context would attach the handler twice. A DataContext that is not this view model leaves
    /// nothing subscribed.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (_sub is not null) _sub.PropertyChanged -= OnVmPropertyChanged;
        _sub = DataContext as SchoolGeometryViewModel;
        if (_sub is not null) _sub.PropertyChanged += OnVmPropertyChanged;
    }

    // Apply a narrowing display filter: the canvas dims every object the filter rejects (the
    // model's "no issue" gate). ViewModels/School stays Avalonia-free.
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Every other property change is ignored. Only the filter value change re-applies dimming,
        // and the sender, not the current DataContext, supplies the values.
        if (e.PropertyName != nameof(SchoolGeometryViewModel.StructuralDisplayPassesFilter)
         || sender is not SchoolGeometryViewModel vm) return;
        // The canvas is passed both Scene and the filter together, so dimming is always computed
        // against the current scene. If the canvas is not found, nothing is dimmed.
        if (this.FindControl<GeometryCanvas>("Canvas") is { } canvas)
            canvas.SetDimFilter(vm.Scene, vm.StructuralDisplayPassesFilter);
    }
}
