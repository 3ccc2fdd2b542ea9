/*
 * Supplies the view's item and panel templates by wrapping builder methods, and every builder call
 * gets one shared static root service provider. Most templates go through FromBuilder, which
 * builds a fresh control for each item. The field template is different: its builder returns the
 * template object itself.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

namespace Meldero.Desktop.Views.School;

/// <summary>The view's item templates, each built by its ContentBuilder piece.</summary>
public partial class SchoolDistributionView
{
    /// <summary>
    /// Created once for the type with no parent provider, and handed to every builder call below.
    /// </summary>
    private static readonly IServiceProvider Services = XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null);

    private static IDataTemplate CreateFieldTemplate() => (IDataTemplate)ContentBuilder.BuildRootTemplate(Services);

    private static IDataTemplate CreateGroupTemplate() => FromBuilder(ContentBuilder.BuildGroupPanel);

    private static IDataTemplate CreateListRowTemplate() => FromBuilder(ContentBuilder.BuildBorderLayout);

    private static ITemplate<Panel?> CreateTracePanelTemplate() => new FuncTemplate<Panel?>(() => (Panel)ContentBuilder.BuildHorizontalStack(Services));

    private static IDataTemplate CreateTraceSegmentTemplate() => FromBuilder(ContentBuilder.BuildTraceSegment);

    private static IDataTemplate CreateVariableTemplate() => FromBuilder(ContentBuilder.BuildGridLayout);

    private static IDataTemplate CreateWorkingTemplate() => FromBuilder(ContentBuilder.BuildContent);

    /// <summary>
    /// The builder runs again for each item, so no control instance is shared between rows.
    /// </summary>
    private static IDataTemplate FromBuilder(Func<IServiceProvider, object> build) => new FuncDataTemplate<object>((_, _) => (Control)build(Services));

    /// <summary>The tree the compiled markup would build: the one <see cref="InitializeComponent"/> builds.</summary>
    private static void BuildXamlTree(IServiceProvider serviceProvider, SchoolDistributionView view) => view.InitializeComponent();
}
