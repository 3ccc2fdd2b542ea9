/*
 * Holds the state of a docked receipt strip: an ordered list of rows and a separate grand-total
 * line. Callers add value rows, either formatted by the injected formatter or given as ready-made
 * text, set or clear the grand total, and the view observes Rows and the two generated properties.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Meldero.Build;
using CommunityToolkit.Mvvm.ComponentModel;
using Meldero.Desktop.Input;
using Meldero.Engine.Leibniz;

namespace Meldero.Desktop.ViewModels;

/// <summary>
/// Right-side docked receipt paper: mirrors committed left-tape math as a thermal slip.
/// </summary>
[ReactorObfuscation(Exclude = true)]
public sealed partial class DockedTapeViewModel : ObservableObject
{
    private readonly DisplayNumberFormatter _formatter;

    public DockedTapeViewModel(
        DisplayNumberFormatter formatter,
        ICommand? expandCommand = null)
    {
        // A null formatter throws here instead of at the first append.
        _formatter = formatter ?? throw new ArgumentNullException(nameof(formatter));
        ExpandCommand = expandCommand;
    }

    /// <summary>Rows for this docked strip (newest at bottom). Backed by ObservableCollection.</summary>
    public ObservableCollection<DockedTapeRow> Rows { get; } = new();

    [ObservableProperty]
    private string _grandTotalText = string.Empty;

    [ObservableProperty]
    private bool _hasGrandTotal;

    /// <summary>Opens the maximized tape overlay.</summary>
    public ICommand? ExpandCommand { get; }

    public void AppendResult(decimal value, string? comment = null)
    {
        var fmt = _formatter.Format(value);
        // The negative flag comes from the raw decimal here, while the Value overload below takes
        // it from the formatter's result.
        Rows.Add(DockedTapeRow.ForValue(fmt.Text, value < 0, comment));
    }

    public void AppendResult(Value value, string? comment = null)
    {
        var fmt = _formatter.Format(value);
        Rows.Add(DockedTapeRow.ForValue(fmt.Text, fmt.IsNegative, comment));
    }

    public void AppendResultText(string text, bool isNegative, string? comment = null)
    {
        // Null text becomes an empty value row rather than throwing.
        Rows.Add(DockedTapeRow.ForValue(text ?? string.Empty, isNegative, comment));
    }

    public void SetGrandTotal(decimal value)
    {
        GrandTotalText = _formatter.Format(value).Text;
        // This always shows the total, even for zero; SetGrandTotalText hides it for blank text,
        // e.g. "  " is stored but HasGrandTotal stays false.
        HasGrandTotal = true;
    }

    public void SetGrandTotalText(string text)
    {
        GrandTotalText = text ?? string.Empty;
        HasGrandTotal = !string.IsNullOrWhiteSpace(text);
    }

    public void Clear()
    {
        // Rows and total are reset together so no stale total outlives cleared rows.
        Rows.Clear();
        GrandTotalText = string.Empty;
        HasGrandTotal = false;
    }

    /// <summary>
    /// Seeds a compact docs/screenshot scene.
    /// </summary>
    public void SeedScreenshotDemo()
    {
        // Existing rows are replaced, and the demo values are fixed text that bypasses the
        // formatter.
        Clear();
        Rows.Add(DockedTapeRow.ForValue("420.00", false, "groceries"));
        Rows.Add(DockedTapeRow.ForValue("15.00", true, "voucher", "−"));
        Rows.Add(DockedTapeRow.ForSubtotal("Subtotal", "405.00"));
        Rows.Add(DockedTapeRow.ForTax("+TAX 23%", "1,537.50", "invoice #2231"));
        GrandTotalText = "4,287.50";
        HasGrandTotal = true;
    }
}
