/*
 * Collects x/y pairs typed into a list of rows and, in Solve, hands them to the statistics engine
 * for the two means and a linear fit. Each row view model holds its own texts and asks its owning
 * worksheet to remove it. The worksheet renumbers every label after each add or remove, so the
 * labels stay 1-based and follow list order. Solve reads all rows afresh, flags each one it cannot
 * read, and calls the engine only once every non-blank row has parsed.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Localisation;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Financial;
using Meldero.Engine.Leibniz.Statistics;

namespace Meldero.Desktop.ViewModels.Financial;

/// <summary>One x/y data row.</summary>
public sealed partial class StatisticsRowViewModel(StatisticsWorksheetViewModel owner) : ObservableObject
{
    /// <summary>
    /// Set only by the owner's Renumber; Solve also builds the field names passed to Number from
    /// it, such as x3 and y3.
    /// </summary>
    [ObservableProperty] private string _indexLabel = string.Empty;
    [ObservableProperty] private string _xText = string.Empty;
    [ObservableProperty] private string _yText = string.Empty;
    /// <summary>
    /// Cleared for every row at the start of each Solve and set again only if this row's text could
    /// not be read.
    /// </summary>
    [ObservableProperty] private bool _isInvalid;

    [RelayCommand]
    private void Remove() => owner.RemoveRow(this);
}

/// <summary>Two-variable statistics on x/y rows: the means and the linear regression y = a·x + b.</summary>
public sealed partial class StatisticsWorksheetViewModel : FinancialWorksheetViewModel
{
    private readonly StatisticsFunctionRegistry _statistics;

    public StatisticsWorksheetViewModel(FinancialFunctionRegistry functions, StatisticsFunctionRegistry statistics) : base(functions)
    {
        _statistics = statistics ?? throw new ArgumentNullException(nameof(statistics));
        AddRow();
        AddRow();
    }

    public ObservableCollection<StatisticsRowViewModel> Rows { get; } = new();

    [RelayCommand]
    public void AddRow()
    {
        Rows.Add(new StatisticsRowViewModel(this));
        Renumber();
    }

    public void RemoveRow(StatisticsRowViewModel row)
    {
        Rows.Remove(row);
        Renumber();
    }

    private void Renumber()
    {
        // Labels follow list position, so removing the second of three rows turns the old "3" into
        // "2".
        for (var i = 0; i < Rows.Count; i++)
            Rows[i].IndexLabel = (i + 1).ToString();
    }

    /// <summary>
    /// Runs a named engine statistics function through FinancialText.Call and reads the result as a
    /// decimal.
    /// </summary>
    private decimal Stat(string name, params Value[] args) => FinancialText.Call(_statistics.TryInvoke, name, args).AsDecimal;

    protected override void Solve()
    {
        // Blank rows are skipped; a row with one side missing or unreadable is marked.
        var x = new List<Value>();
        var y = new List<Value>();
        string? bad = null;
        foreach (var row in Rows)
        {
            row.IsInvalid = false;
            // A row with both sides blank is left out of the data and is not flagged.
            if (row.XText.Trim().Length == 0 && row.YText.Trim().Length == 0)
                continue;
            try
            {
                // If x fails, y is not read; if y fails, x is already in its list, but the throw
                // below stops the uneven lists being used.
                x.Add(Value.Decimal(Number(row.XText, "x" + row.IndexLabel)));
                y.Add(Value.Decimal(Number(row.YText, "y" + row.IndexLabel)));
            }
            catch (FinancialInputException ex)
            {
                row.IsInvalid = true;
                // Only the first message is kept, but the loop goes on so every unreadable row is
                // flagged.
                bad ??= ex.Message;
            }
        }
        if (bad is not null)
            throw new FinancialInputException(bad);
        var xs = Value.Bag(x);
        var ys = Value.Bag(y);
        // The three values of the returned bag and the count of rows used fill the regression text
        // in that order.
        var fit = FinancialText.Call(_statistics.TryInvoke, "reg_lin_ab", [xs, ys]).AsBag;
        ShowResult(Loc.Get("financial.statistics.meansResult"),
            $"x̄ {FinancialText.Plain(Stat("mean", xs))}   ȳ {FinancialText.Plain(Stat("mean", ys))}",
            Loc.Get("financial.statistics.regressionMeta", FinancialText.Plain(fit[0].AsDecimal), FinancialText.Plain(fit[1].AsDecimal),
                FinancialText.Plain(fit[2].AsDecimal), x.Count));
    }
}
