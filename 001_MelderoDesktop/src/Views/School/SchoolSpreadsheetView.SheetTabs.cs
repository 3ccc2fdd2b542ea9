using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Meldero.Desktop.Controls;
using Meldero.Desktop.Controls.Spreadsheet;
using Meldero.Desktop.ViewModels.School.Spreadsheet;
using System;

namespace Meldero.Desktop.Views.School;

public partial class SchoolSpreadsheetView : UserControl
{
    // Items panel for the formula runs: one horizontal strip without gaps.
    internal static FuncTemplate<Panel?> FormulaRunsPanelTemplate { get; } =
        new(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 });

    // A formula run shows its text, classed by its kind, or the caret marker.
    internal static FuncDataTemplate<object> FormulaRunTemplate { get; } =
        new((_, _) => BuildFormulaRun());

    // Items panel that stacks its items vertically with a fixed gap.
    internal static FuncTemplate<Panel?> SpacedItemsPanelTemplate { get; } =
        new(() => new StackPanel { Spacing = 11 });

    private static Control BuildFormulaRun()
    {
        var text = new TextBlock();
        // The template is typed as object, so these paths resolve by reflection at run time, and a
        // misspelled name is not caught when compiling.
        text.Bind(TextBlock.TextProperty, new ReflectionBinding("Text"));
        text.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Kind") { Converter = FormulaRunKindConverters.IsNotCaret });
        text.Classes.Add("sh-frun");
        text.BindClass("eq", new ReflectionBinding("Kind") { Converter = FormulaRunKindConverters.IsEquals }, null);
        text.BindClass("ref", new ReflectionBinding("Kind") { Converter = FormulaRunKindConverters.IsReference }, null);

        var caret = new Border();
        caret.Classes.Add("sh-caret");
        caret.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Kind") { Converter = FormulaRunKindConverters.IsCaret });

        // The text and the caret share one cell. The Kind bindings choose which one shows, and the
        // hidden one takes no width in the strip.
        return new Panel { Children = { text, caret } };
    }

    private async void OnSheetTabPressed(object? sender, PointerPressedEventArgs e)
    {
        // Without a view model, the press stays unhandled and keeps routing.
        if (Vm is { } vm)
        {
            // Set before the await. The handler hands control back to the event system at its
            // first await, so a later assignment would land after routing ended and the press
            // would keep bubbling.
            e.Handled = true;
            await vm.OpenAsync();

            // Return keyboard focus to the grid once the open has finished so
            // arrow keys keep driving the grid instead of whatever element
            // ended up under the original click point.
            this.FindControl<SheetGridControl>("SheetGrid")?.Focus();
        }
    }

    // Focuses the inline rename box of a sheet tab and selects its text so
    // the first keystroke replaces the existing name.
    private void OnSheetTabDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not Border border) return;
        var box = border.FindDescendantOfType<TextBox>();
        if (box is null) return;
        box.Focus();
        box.SelectAll();
    }
}
