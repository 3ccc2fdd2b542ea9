/*
 * Builds the matrix workspace view in code. It lays out a header, two matrix editors each with
 * seed buttons, parameter boxes, an A/B target selector, five operation sections, an action trace
 * and a results list. Every binding is a string path resolved against the data context at runtime,
 * so renaming a view-model property is not caught at compile time. Small static helpers build the
 * repeated controls. Text and theme values go through SetLocalised and BindResource instead of
 * being assigned directly.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.Engineer;
using System;

namespace Meldero.Desktop.Views.Engineer;

public partial class EngineerMatrixView : UserControl
{
    /// <summary>
    /// Order of adding matters: the header is docked Top and added first, so the scroll viewer,
    /// added last, fills the rest of the DockPanel as its last child.
    /// </summary>
    private static void InitializeComponent(IServiceProvider serviceProvider, EngineerMatrixView view)
    {
        view.DataTemplates.Add(new FuncDataTemplate<MatrixInputViewModel>((_, _) => (Control)XamlClosure_14.Build_1(serviceProvider)));

        var root = new DockPanel();
        view.Content = root;
        BindResource(root, Panel.BackgroundProperty, "brush.surface");

        var header = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(24, 18, 24, 18)
        };
        root.Children.Add(header);
        DockPanel.SetDock(header, Dock.Top);
        BindResource(header, Border.BorderBrushProperty, "brush.line");

        var headerRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        header.Child = headerRow;

        var title = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        SetLocalised(title, TextBlock.TextProperty, "engineer.matrix.title", serviceProvider);
        BindResource(title, TextBlock.FontFamilyProperty, "font.ui");
        BindResource(title, TextBlock.ForegroundProperty, "brush.ink");
        headerRow.Children.Add(title);

        var subtitle = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        subtitle.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("MatrixA.ShapeLabel"));
        BindResource(subtitle, TextBlock.FontFamilyProperty, "font.ui");
        BindResource(subtitle, TextBlock.ForegroundProperty, "brush.ink.dim");
        headerRow.Children.Add(subtitle);

        var body = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        root.Children.Add(body);

        var content = new StackPanel
        {
            Margin = new Thickness(24, 20, 24, 24),
            Spacing = 20
        };
        body.Content = content;

        var editorRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            VerticalAlignment = VerticalAlignment.Top
        };
        content.Children.Add(editorRow);

        var editorA = new ContentControl();
        editorA.Bind(ContentControl.ContentProperty, new Avalonia.Data.Binding("MatrixA"));
        editorRow.Children.Add(editorA);

        editorRow.Children.Add(CreateSeedColumn("MatrixA", serviceProvider));

        var swapButton = CreateUtilityButton("engineer.matrix.swap", serviceProvider);
        swapButton.VerticalAlignment = VerticalAlignment.Center;
        swapButton.Bind(Button.CommandProperty, new Avalonia.Data.Binding("SwapEditorsCommand"));
        editorRow.Children.Add(swapButton);

        var editorB = new ContentControl();
        editorB.Bind(ContentControl.ContentProperty, new Avalonia.Data.Binding("MatrixB"));
        editorRow.Children.Add(editorB);

        editorRow.Children.Add(CreateSeedColumn("MatrixB", serviceProvider));

        var paramsRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(paramsRow);

        paramsRow.Children.Add(CreateLabel("k"));
        paramsRow.Children.Add(CreateParamBox("KText"));
        paramsRow.Children.Add(CreateLabel("r"));
        paramsRow.Children.Add(CreateParamBox("RowText"));
        paramsRow.Children.Add(CreateLabel("c"));
        paramsRow.Children.Add(CreateParamBox("ColumnText"));

        var targetLabel = CreateLocalisedLabel("engineer.matrix.target", serviceProvider);
        targetLabel.VerticalAlignment = VerticalAlignment.Center;
        targetLabel.Margin = new Thickness(12, 0, 0, 0);
        paramsRow.Children.Add(targetLabel);

        var segmentGroup = new Border { VerticalAlignment = VerticalAlignment.Center };
        segmentGroup.Classes.Add("segment-group");
        paramsRow.Children.Add(segmentGroup);

        var segments = new StackPanel { Orientation = Orientation.Horizontal };
        segmentGroup.Child = segments;
        segments.Children.Add(CreateTargetSegment("A", "!IsTargetB"));
        segments.Children.Add(CreateTargetSegment("B", "IsTargetB"));

        content.Children.Add(CreateOperationSection("engineer.matrix.properties", "PropertyCards", XamlClosure_14.Build_4, XamlClosure_14.Build_5, serviceProvider));
        content.Children.Add(CreateOperationSection("engineer.matrix.transform", "TransformCards", XamlClosure_14.Build_6, XamlClosure_14.Build_7, serviceProvider));
        content.Children.Add(CreateOperationSection("engineer.matrix.aAndB", "SolutionCards", XamlClosure_14.Build_8, XamlClosure_14.Build_9, serviceProvider));
        content.Children.Add(CreateOperationSection("engineer.matrix.decompositions", "DecompositionCards", XamlClosure_14.Build_10, XamlClosure_14.Build_11, serviceProvider));
        content.Children.Add(CreateOperationSection("engineer.matrix.spectral", "SpectralCards", XamlClosure_14.Build_12, XamlClosure_14.Build_13, serviceProvider));

        var actionTrace = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12.5
        };
        actionTrace.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("ActionTraceText"));
        actionTrace.Bind(IsVisibleProperty, new Avalonia.Data.Binding("ActionTraceText") { Converter = StringConverters.IsNotNullOrEmpty });
        BindResource(actionTrace, TextBlock.FontFamilyProperty, "font.ui");
        BindResource(actionTrace, TextBlock.ForegroundProperty, "brush.ink.dim");
        content.Children.Add(actionTrace);

        var resultsHeader = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        resultsHeader.Bind(IsVisibleProperty, new Avalonia.Data.Binding("HasResults"));
        content.Children.Add(resultsHeader);

        var resultsLabel = CreateLocalisedLabel("engineer.matrix.results", serviceProvider);
        resultsLabel.VerticalAlignment = VerticalAlignment.Center;
        resultsHeader.Children.Add(resultsLabel);

        var clearResultsButton = CreateUtilityButton("engineer.matrix.clearResults", serviceProvider);
        clearResultsButton.Bind(Button.CommandProperty, new Avalonia.Data.Binding("ClearResultsCommand"));
        resultsHeader.Children.Add(clearResultsButton);

        content.Children.Add(CreateItems<MatrixResultCard>("Results", XamlClosure_14.Build_14, XamlClosure_14.Build_15, serviceProvider));
    }

    private static StackPanel CreateSeedColumn(string editorPath, IServiceProvider serviceProvider)
    {
        var column = new StackPanel
        {
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };

        var identityButton = CreateUtilityButton("engineer.matrix.identity", serviceProvider);
        // IsEnabled follows the editor's own CanSeedIdentity, on top of whatever the shared
        // command reports. The parameter passes the editor object, so one command serves both A
        // and B.
        identityButton.Bind(IsEnabledProperty, new Avalonia.Data.Binding(editorPath + ".CanSeedIdentity"));
        identityButton.Bind(Button.CommandProperty, new Avalonia.Data.Binding("SeedIdentityCommand"));
        identityButton.Bind(Button.CommandParameterProperty, new Avalonia.Data.Binding(editorPath));
        column.Children.Add(identityButton);

        var zerosButton = CreateUtilityButton("engineer.matrix.zeros", serviceProvider);
        zerosButton.Bind(Button.CommandProperty, new Avalonia.Data.Binding("SeedZerosCommand"));
        zerosButton.Bind(Button.CommandParameterProperty, new Avalonia.Data.Binding(editorPath));
        column.Children.Add(zerosButton);

        var kButton = CreateUtilityButton("engineer.matrix.fillK", serviceProvider);
        kButton.Bind(Button.CommandProperty, new Avalonia.Data.Binding("SeedKMatrixCommand"));
        kButton.Bind(Button.CommandParameterProperty, new Avalonia.Data.Binding(editorPath));
        column.Children.Add(kButton);

        return column;
    }

    private static Button CreateTargetSegment(string target, string onPath)
    {
        var button = new Button
        {
            Content = target,
            CommandParameter = target
        };
        button.Classes.Add("stat-seg");
        // The "on" class follows the path: for A it is "!IsTargetB", a negated binding. So A is on
        // when IsTargetB is false, and B when it is true.
        button.BindClass("on", new Avalonia.Data.Binding(onPath), null);
        button.Bind(Button.CommandProperty, new Avalonia.Data.Binding("SelectTargetCommand"));
        return button;
    }

    private static StackPanel CreateOperationSection(
        string titleKey,
        string itemsPath,
        Func<IServiceProvider, object> buildPanel,
        Func<IServiceProvider, object> buildItem,
        IServiceProvider serviceProvider)
    {
        var section = new StackPanel { Spacing = 10 };
        section.Children.Add(CreateLocalisedLabel(titleKey, serviceProvider));
        section.Children.Add(CreateItems<MatrixOperation>(itemsPath, buildPanel, buildItem, serviceProvider));
        return section;
    }

    private static ItemsControl CreateItems<TItem>(
        string itemsPath,
        Func<IServiceProvider, object> buildPanel,
        Func<IServiceProvider, object> buildItem,
        IServiceProvider serviceProvider)
    {
        // Both templates call their builder on each use, so every item and panel gets a fresh
        // control. TItem only decides which items the item template matches.
        var items = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)buildPanel(serviceProvider)),
            ItemTemplate = new FuncDataTemplate<TItem>((_, _) => (Control)buildItem(serviceProvider))
        };
        items.Bind(ItemsControl.ItemsSourceProperty, new Avalonia.Data.Binding(itemsPath));
        return items;
    }

    private static Button CreateUtilityButton(string key, IServiceProvider serviceProvider)
    {
        var button = new Button();
        button.Classes.Add("emat-util");
        SetLocalised(button, ContentControl.ContentProperty, key, serviceProvider);
        return button;
    }

    private static TextBlock CreateLabel(string text)
    {
        var label = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Classes.Add("emat-lbl");
        return label;
    }

    private static TextBlock CreateLocalisedLabel(string key, IServiceProvider serviceProvider)
    {
        var label = new TextBlock();
        label.Classes.Add("emat-lbl");
        SetLocalised(label, TextBlock.TextProperty, key, serviceProvider);
        return label;
    }

    private static TextBox CreateParamBox(string path)
    {
        var box = new TextBox();
        box.Classes.Add("mcell");
        box.Classes.Add("param");
        // TwoWay with PropertyChanged pushes each keystroke into the view model, not only when
        // focus leaves the box.
        box.Bind(TextBox.TextProperty, new Avalonia.Data.Binding(path)
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        return box;
    }

    private static void SetLocalised(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
    {
        var value = new LocExtension(key).ProvideValue(serviceProvider);
        // A binding result is attached, so the value can change later; any other result is set
        // once and then stays fixed.
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }

    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        // The resource observable emits again when the value under the key changes or the control
        // enters another resource scope, so theme changes reach the property.
        target.Bind(property, target.GetResourceObservable(key));
    }
}
