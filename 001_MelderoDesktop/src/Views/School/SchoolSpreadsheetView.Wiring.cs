/*
 * Loads the spreadsheet layout from markup, then gives six lists their item templates, each built
 * by ConditionalFormatRuleTemplate with one provider that points back to this view. Focus moves
 * between the grid and the formula bar: when the grid starts an edit, the bar is focused. In the
 * bar, Enter, Escape and Tab commit or cancel through the view model and send focus back to the
 * grid. Pointer handlers read a Tag off the pressed control and pass it to the view model. A
 * change to RenamingSheetName focuses the rename box. Every focus change is posted to the UI
 * dispatcher instead of running inline.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Meldero.Desktop.Controls.Spreadsheet;
using Meldero.Desktop.ViewModels.School.Spreadsheet;
using Meldero.Engine.Spreadsheet.Charts;

namespace Meldero.Desktop.Views.School;

/// <summary>
/// Loads the layout of <c>SchoolSpreadsheetView.Sheet.axaml</c>, hands the code-built item templates
/// (formula runs, autocomplete rows, chart chips, rule cards, precedent rows) to their lists, and
/// moves focus between the grid and the formula bar.
/// </summary>
public partial class SchoolSpreadsheetView
{
    public SchoolSpreadsheetView()
    {
        // Must run before anything else here, because each FindControl below looks up a name that
        // exists only once the markup is loaded; the ! after each lookup takes the name as
        // present.
        InitializeComponent();
        // One provider is shared by every template factory below; it answers for this view as the
        // root object.
        var provider = new RootProvider(this);
        var runs = this.FindControl<ItemsControl>("FormulaRunsStrip")!;
        runs.ItemsPanel = FormulaRunsPanelTemplate;
        runs.ItemTemplate = FormulaRunTemplate;
        this.FindControl<ItemsControl>("HelperList")!.ItemTemplate =
            new FuncDataTemplate<object>((_, _) => (Control)ConditionalFormatRuleTemplate.BuildHelperRow(provider));
        var chips = this.FindControl<ItemsControl>("ChartChips")!;
        chips.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)ConditionalFormatRuleTemplate.BuildWrapPanel(provider));
        chips.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ConditionalFormatRuleTemplate.BuildChartChip(provider));
        this.FindControl<ItemsControl>("RuleList")!.ItemTemplate =
            new FuncDataTemplate<object>((_, _) => (Control)ConditionalFormatRuleTemplate.BuildRuleEditor(provider));
        this.FindControl<ItemsControl>("WorkingList")!.ItemTemplate =
            new FuncDataTemplate<object>((_, _) => (Control)ConditionalFormatRuleTemplate.Build(provider));
        var dependencies = this.FindControl<ItemsControl>("DependencyList")!;
        dependencies.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)ConditionalFormatRuleTemplate.BuildSpacingPanel(provider));
        dependencies.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ConditionalFormatRuleTemplate.BuildDependencyPanel(provider));

        var grid = this.FindControl<SheetGridControl>("SheetGrid")!;
        grid.EditStarted += (_, _) => FocusFormulaBar();
        var box = this.FindControl<TextBox>("FormulaBox")!;
        // The handler runs in the tunnel phase, ahead of handlers in the bubble phase, so setting
        // Handled in OnFormulaKeyDown keeps those keys from reaching them.
        box.AddHandler(KeyDownEvent, OnFormulaKeyDown, RoutingStrategies.Tunnel);
        DataContextChanged += (_, _) =>
        {
            // Each DataContext that is a SchoolSpreadsheetViewModel is subscribed here, so a
            // rename starting in it can move focus to the rename box.
            if (Vm is { } vm) vm.PropertyChanged += OnVmPropertyChanged;
        };
    }

    /// <summary>A rename starts with its box focused and the old name selected.</summary>
    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a change to RenamingSheetName that leaves it non-null counts as a rename starting;
        // setting it back to null does nothing here.
        if (e.PropertyName != nameof(SchoolSpreadsheetViewModel.RenamingSheetName) || Vm?.RenamingSheetName is null) return;
        var box = this.FindControl<TextBox>("RenameBox")!;
        // Posting puts focus and selection in a later dispatcher pass, after the current change
        // notification has returned.
        Dispatcher.UIThread.Post(() =>
        {
            box.Focus();
            box.SelectAll();
        });
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private SchoolSpreadsheetViewModel? Vm => DataContext as SchoolSpreadsheetViewModel;

    private void FocusFormulaBar()
    {
        var box = this.FindControl<TextBox>("FormulaBox")!;
        Dispatcher.UIThread.Post(() =>
        {
            box.Focus();
            // The caret goes to the end, so typing continues after the existing text; a null Text
            // gives index 0.
            box.CaretIndex = box.Text?.Length ?? 0;
        });
    }

    /// <summary>
    /// The ?. means nothing happens if no SheetGrid control is found.
    /// </summary>
    private void FocusGrid() => Dispatcher.UIThread.Post(() => this.FindControl<SheetGridControl>("SheetGrid")?.Focus());

    private void OnFormulaKeyDown(object? sender, KeyEventArgs e)
    {
        if (Vm is not { } vm) return;
        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        switch (e.Key)
        {
            case Key.Enter:
                // Enter puts its step in the second argument: plain Enter passes +1, Shift+Enter
                // passes -1. Tab puts its step in the first argument instead.
                vm.CommitEdit(0, shift ? -1 : 1);
                FocusGrid();
                break;
            case Key.Escape:
                vm.CancelEdit();
                FocusGrid();
                break;
            case Key.Tab:
                // Tab first offers the highlighted helper. If AcceptHelper returns true, focus
                // stays in the formula bar; otherwise the edit is committed with a step of ±1 in
                // the first argument and the grid is focused.
                if (!vm.AcceptHelper())
                {
                    vm.CommitEdit(shift ? -1 : 1, 0);
                    FocusGrid();
                }
                else
                {
                    FocusFormulaBar();
                }
                break;
            // Up and Down are taken only while helper functions are listed; otherwise they fall to
            // default and reach the TextBox as usual.
            case Key.Down when vm.HasHelperFunctions:
                vm.MoveHelper(1);
                break;
            case Key.Up when vm.HasHelperFunctions:
                vm.MoveHelper(-1);
                break;
            default:
                // Return instead of break leaves Handled false, so any other key is typed
                // normally.
                return;
        }
        e.Handled = true;
    }

    private void OnHelperRowPressed(object? sender, PointerPressedEventArgs e)
    {
        // The helper name comes from the pressed row's Tag; a press on a control without a string
        // Tag is ignored.
        if (Vm is not { } vm || sender is not Control { Tag: string name }) return;
        vm.AcceptHelper(name);
        FocusFormulaBar();
        e.Handled = true;
    }

    private void OnChartChipPressed(object? sender, PointerPressedEventArgs e)
    {
        // A chip counts only if its Tag is a ChartType and its DataContext is an enabled
        // ChartTypeChip; presses on disabled chips are left unhandled.
        if (Vm is not { } vm || sender is not Control { Tag: ChartType type, DataContext: ChartTypeChip { IsEnabled: true } }) return;
        vm.SelectChartType(type);
        e.Handled = true;
    }

    private void OnRuleHeaderPressed(object? sender, PointerPressedEventArgs e)
    {
        // The rule id is carried in the header's Tag; the same pattern serves the remove button
        // below.
        if (Vm is not { } vm || sender is not Control { Tag: string id }) return;
        vm.ToggleRuleCard(id);
        e.Handled = true;
    }

    private void OnRuleRemovePressed(object? sender, PointerPressedEventArgs e)
    {
        if (Vm is not { } vm || sender is not Control { Tag: string id }) return;
        vm.RemoveRule(id);
        e.Handled = true;
    }

    private void OnRenameKeyDown(object? sender, KeyEventArgs e)
    {
        if (Vm is not { } vm) return;
        // Only Enter and Escape are handled; every other key falls to the final return and stays
        // unhandled.
        if (e.Key == Key.Enter) vm.CommitRenameCommand.Execute(null);
        else if (e.Key == Key.Escape) vm.CancelRenameCommand.Execute(null);
        else return;
        e.Handled = true;
    }

    /// <summary>What the code-built templates ask the loader for: the view they belong to.</summary>
    private sealed class RootProvider(SchoolSpreadsheetView view) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => view;
        public object IntermediateRootObject => view;
        /// <summary>
        /// Returns itself for any requested type it is an instance of (IServiceProvider,
        /// IRootObjectProvider or object) and null for every other type.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }
}
