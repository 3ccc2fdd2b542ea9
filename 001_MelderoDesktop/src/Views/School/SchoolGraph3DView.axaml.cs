using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Meldero.Desktop.ViewModels.School;

namespace Meldero.Desktop.Views.School;

/// <summary>
/// Graph 3D: its <see cref="Controls.Plot3D.Plot3DCanvas"/> is the view model's
/// <see cref="IGraph3DCanvasBridge"/>; the primitive rows are built by <c>XamlClosure_51</c>.
/// </summary>
public partial class SchoolGraph3DView : UserControl
{
    public SchoolGraph3DView()
    {
        InitializeComponent();
        var root = new RootProvider(this);
        PrimitiveList.ItemTemplate = new FuncDataTemplate<Graph3DPrimitiveEntry>((_, _) => (Control)XamlClosure_51.BuildContent(root));
        Canvas.Orbited += (_, d) =>
        {
            if (DataContext is not SchoolGraph3DViewModel vm)
                return;
            vm.Azimuth = (vm.Azimuth + d.Azimuth) % 360;
            vm.Elevation = Math.Clamp(vm.Elevation + d.Elevation, -90, 90);
        };
        Canvas.Zoomed += (_, factor) =>
        {
            if (DataContext is SchoolGraph3DViewModel vm)
                vm.Distance = Math.Clamp(vm.Distance * factor, 3, 40);
        };
        Canvas.Picked += (_, p) => (DataContext as SchoolGraph3DViewModel)?.TraceAt(p.SourceIndex, p.X, p.Y);
        DataContextChanged += (_, _) => (DataContext as SchoolGraph3DViewModel)?.AttachCanvas(Canvas);
    }

    /// <summary>A press on a primitive row selects it, which opens its editors.</summary>
    private void OnPrimitiveRowPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control { DataContext: Graph3DPrimitiveEntry entry } && DataContext is SchoolGraph3DViewModel vm)
            vm.SelectPrimitiveCommand.Execute(entry);
    }

    /// <summary>Hands the view to the row builder as its root object.</summary>
    private sealed class RootProvider(SchoolGraph3DView view) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => view;
        public object IntermediateRootObject => view;
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }
}
