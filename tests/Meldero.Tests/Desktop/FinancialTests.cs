/*
 * Drives the Financial mode view model the way the app wires it, with real connectors, a tape
 * session and a temporary settings folder, and checks the figures each worksheet produces. Each
 * test gets a fresh folder and fresh objects from the constructor, and Dispose deletes the folder
 * afterwards. Worksheets are reached through OpenWorksheetCommand, and values are entered as text
 * properties. Results are read back as formatted strings, so the assertions also pin the display
 * format: a U+2212 minus sign and comma grouping on most figures, with plain ASCII on the TVM
 * register texts.
 */
using Meldero.Desktop.Connectors;
using Meldero.Desktop.Input;
using Meldero.Desktop.Settings;
using Meldero.Desktop.Tape;
using Meldero.Desktop.ViewModels.Financial;
using Meldero.Engine.Tape.Session;
using Xunit;

namespace Meldero.Tests.Desktop;

public sealed class FinancialTests : IDisposable
{
    /// <summary>
    /// A unique folder per test instance, so tests running side by side never share connector files
    /// or printer output.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "meldero-fin-" + Guid.NewGuid());
    private readonly DesktopConnectors _connectors;
    private readonly DesktopTapeSession _session;
    private readonly FinancialViewModel _vm;

    /// <summary>As App makes Financial mode: the program's connectors, tape session and view model.</summary>
    public FinancialTests()
    {
        Directory.CreateDirectory(_folder);
        _connectors = new DesktopConnectors(new SettingsRoot(), _folder);
        // The session and the view model share the same Registry and Context, so receipts and
        // printouts sent by the view model land on this session's Tape.
        _session = new DesktopTapeSession(_connectors.Registry, _connectors.Context);
        _vm = new FinancialViewModel(_session, _connectors.Registry, _connectors.Context);
    }

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Opens a worksheet and fails the test unless CurrentWorksheet then has the expected concrete
    /// type, so later lines can use its specific properties.
    /// </summary>
    private T Sheet<T>(FinancialWorksheetTarget target) where T : FinancialWorksheetViewModel
    {
        _vm.OpenWorksheetCommand.Execute(target);
        return Assert.IsType<T>(_vm.CurrentWorksheet);
    }

    /// <summary>
    /// A 30-year loan of 200000 at 6% a year, paid 12 times a year, solved for PMT. The rate per
    /// period is 6/12 = 0.5% over 360 periods, which gives about 1199.10. FV 0 means the loan is
    /// fully repaid.
    /// </summary>
    private void Loan()
    {
        _vm.NText = "360";
        _vm.IyText = "6";
        _vm.PvText = "200000";
        _vm.FvText = "0";
        _vm.PyText = "12";
        _vm.SolveCommand.Execute(FinancialRegisterKind.Payment);
    }

    [Fact]
    public void Tvm_solves_pmt_then_n_back_and_sends_a_receipt_to_the_tape()
    {
        Loan();
        Assert.False(_vm.HasError);
        // Money paid out is negative. PmtText uses an ASCII hyphen and no grouping, while the tape
        // entry below shows the same value as −1,199.10.
        Assert.Equal("-1199.10", _vm.PmtText);
        var pmt = _vm.Registers.Single(c => c.Label == "PMT");
        Assert.True(pmt.IsSolved && pmt.IsNegative);

        // Clearing N and solving for it must recover 360 from the other registers. This round-trip
        // checks the N solver against the PMT solver.
        _vm.NText = string.Empty;
        _vm.SolveCommand.Execute(FinancialRegisterKind.N);
        Assert.Equal("360", _vm.NText);

        _vm.SendReceiptCommand.Execute(null);
        var results = _session.Tape.Entries.Where(e => e.Kind == EntryKind.Result).ToList();
        // Seven Result entries are expected on the tape from one receipt.
        Assert.Equal(7, results.Count);
        Assert.Contains(results, e => e.SourceText == "PMT" && e.DisplayString == "−1,199.10");
    }

    [Fact]
    public void Tvm_with_no_payments_a_year_shows_the_engines_error()
    {
        Loan();
        // Changing only P/Y to 0 after a valid solve shows that the error text comes from the
        // engine's validation rather than from parsing.
        _vm.PyText = "0";
        _vm.SolveCommand.Execute(FinancialRegisterKind.Payment);
        Assert.True(_vm.HasError);
        Assert.Equal("P/Y must be positive", _vm.ErrorText);
    }

    [Fact]
    public void Cash_flow_gives_npv_and_irr_and_flags_a_negative_npv()
    {
        var cf = Sheet<CashFlowWorksheetViewModel>(FinancialWorksheetTarget.CashFlow);
        cf.Cf0Text = "-1000";
        cf.Flows[0].AmountText = "300";
        cf.Flows[0].CountText = "2";
        cf.AddFlowCommand.Execute(null);
        cf.Flows[1].AmountText = "500";
        cf.Flows[1].CountText = "2";
        cf.DiscountRateText = "10";
        cf.ComputeNpvCommand.Execute(null);
        cf.ComputeIrrCommand.Execute(null);
        // 237.83 = −1000 + 300/1.1 + 300/1.21 + 500/1.331 + 500/1.4641. Each flow's CountText
        // repeats its amount for that many periods.
        Assert.Equal("237.83", cf.NpvText);
        Assert.False(cf.NpvIsNegative);
        // IRR is the rate at which the NPV above reaches zero. It is shown with four decimals and
        // a percent suffix.
        Assert.Equal("19.4676 %", cf.IrrText);

        cf.DiscountRateText = "30";
        cf.ComputeNpvCommand.Execute(null);
        Assert.True(cf.NpvIsNegative);
        // At 30% the same flows discount to about 810.93, so NPV is −189.07 and NpvIsNegative
        // turns on.
        Assert.Equal("−189.07", cf.NpvText);
    }

    [Fact]
    public void Amortization_of_the_tvm_loan_over_the_first_year()
    {
        // The amortization sheet reads the loan from the TVM registers, so Loan() must run before
        // it is opened.
        Loan();
        var am = Sheet<AmortizationWorksheetViewModel>(FinancialWorksheetTarget.Amortization);
        am.ComputeCommand.Execute(null);
        Assert.False(am.HasError, am.ErrorText);
        // The first 12 payments total about 14,389.21: 2,456.02 of principal and 11,933.19 of
        // interest. That leaves 200,000 − 2,456.02 = 197,543.98.
        Assert.Equal("197,543.98", am.BalanceText);
        Assert.Equal("−2,456.02", am.PrincipalText);
        Assert.Equal("−11,933.19", am.InterestText);
        Assert.Equal(12, am.Schedule.Rows.Count);
    }

    [Fact]
    public void Bond_price_and_accrued_interest_of_a_semiannual_bond()
    {
        var bond = Sheet<BondWorksheetViewModel>(FinancialWorksheetTarget.Bond);
        bond.SettlementText = "2026-03-01";
        bond.MaturityText = "2031-01-01";
        bond.CouponText = "5";
        bond.YieldText = "6";
        bond.ComputeCommand.Execute(null);
        Assert.False(bond.HasError, bond.ErrorText);
        Assert.True(bond.HasPriceBasis);
        var clean = decimal.Parse(bond.PriceText, System.Globalization.CultureInfo.InvariantCulture);
        Assert.InRange(clean, 95m, 97m);
        // The coupon dates fall on Jan 1 and Jul 1, and 59 of the 181 days have passed by Mar 1.
        // Accrued interest is 2.5 × 59/181 = 0.8149 under the default day count, and 5 × 59/360 =
        // 0.8194 under ACT/360.
        Assert.Equal("0.8149", bond.AccruedInterestText);

        bond.SelectedDayCount = "ACT/360";
        bond.ComputeCommand.Execute(null);
        Assert.Equal("0.8194", bond.AccruedInterestText);
    }

    [Fact]
    public void Depreciation_sl_syd_and_db_with_schedules_and_a_row_loads_its_year()
    {
        var dep = Sheet<DepreciationWorksheetViewModel>(FinancialWorksheetTarget.Depreciation);
        dep.CostText = "10000";
        dep.SalvageText = "1000";
        dep.LifeText = "5";
        // No compute command runs here, so the sheet recalculates as fields change. 1,800.00 is
        // the straight-line figure (10000 − 1000)/5, with one schedule row per year of life.
        Assert.Equal("1,800.00", dep.DepreciationResultText);
        Assert.Equal(5, dep.Rows.Count);

        dep.SetSumOfYearsCommand.Execute(null);
        // Sum-of-years first year: 9000 × 5/15 = 3,000.00.
        Assert.Equal("3,000.00", dep.DepreciationResultText);

        dep.SetDecliningBalanceCommand.Execute(null);
        // Declining balance at 2/5 a year: year 1 is 10000 × 0.4 = 4,000.00, year 2 is 2,400 and
        // year 3 is 3,600 × 0.4 = 1,440.00. Selecting row index 2 loads year 3 into YearText.
        Assert.Equal("4,000.00", dep.DepreciationResultText);
        dep.Rows[2].SelectCommand.Execute(null);
        Assert.Equal("3", dep.YearText);
        Assert.True(dep.Rows[2].IsSelected);
        Assert.Equal("1,440.00", dep.DepreciationResultText);
    }

    [Fact]
    public void Breakeven_and_profit_margin_solve_their_missing_field()
    {
        var be = Sheet<BreakevenWorksheetViewModel>(FinancialWorksheetTarget.Breakeven);
        be.FixedCostText = "5000";
        be.VariableCostText = "15";
        be.PriceText = "25";
        be.ComputeCommand.Execute(null);
        // Units to break even: 5000 / (25 − 15) = 500. Once a quantity is given, the same command
        // returns the profit instead: 800 × 10 − 5000 = 3,000.00.
        Assert.Equal("500", be.ResultText);
        be.QuantityText = "800";
        be.ComputeCommand.Execute(null);
        Assert.Equal("3,000.00", be.ResultText);

        var pm = Sheet<ProfitMarginWorksheetViewModel>(FinancialWorksheetTarget.ProfitMargin);
        pm.CostText = "75";
        pm.SellText = "100";
        pm.ComputeCommand.Execute(null);
        // Margin is taken on the selling price: (100 − 75)/100 = 25%. Solving for the price with a
        // 40% margin gives 75 / (1 − 0.40) = 125.00.
        Assert.Equal("25", pm.MarginText);
        pm.SetSolveSellingPriceCommand.Execute(null);
        pm.MarginText = "40";
        pm.ComputeCommand.Execute(null);
        Assert.Equal("125.00", pm.SellText);
    }

    [Fact]
    public void Interest_conversion_and_percent_change_solve_their_missing_field()
    {
        var ic = Sheet<InterestConversionWorksheetViewModel>(FinancialWorksheetTarget.InterestConversion);
        ic.NominalText = "12";
        ic.ComputeCommand.Execute(null);
        // 12% nominal compounded 12 times gives (1.01)^12 − 1 = 12.6825% effective. Solving back
        // for the nominal rate from that result returns 12.
        Assert.Equal("12.6825 %", ic.ResultText);
        ic.SetSolveNominalCommand.Execute(null);
        ic.ComputeCommand.Execute(null);
        Assert.Equal("12", ic.NominalText);

        var pc = Sheet<PercentChangeWorksheetViewModel>(FinancialWorksheetTarget.PercentChange);
        pc.OldText = "80";
        pc.NewText = "100";
        pc.ComputeCommand.Execute(null);
        // (100 − 80)/80 = 25%. With the 25% kept, solving for the old value from 150 gives 150 /
        // 1.25 = 120.
        Assert.Equal("25", pc.PercentText);
        pc.SetSolveOldValueCommand.Execute(null);
        pc.NewText = "150";
        pc.ComputeCommand.Execute(null);
        Assert.Equal("120", pc.OldText);
    }

    [Fact]
    public void Date_counts_days_between_and_solves_a_date_from_a_count()
    {
        var dt = Sheet<DateWorksheetViewModel>(FinancialWorksheetTarget.Date);
        dt.Dt1Text = "2026-01-01";
        dt.Dt2Text = "2026-12-13";
        dt.ComputeCommand.Execute(null);
        // Actual days from Jan 1 to Dec 13 are 346. In the other direction, Jan 1 plus 100 days is
        // Apr 11 (31 + 28 + 31 + 10 more).
        Assert.Equal("346", dt.DbdText);

        dt.SetSolveDt2Command.Execute(null);
        dt.DbdText = "100";
        dt.ComputeCommand.Execute(null);
        Assert.Equal("2026-04-11", dt.Dt2Text);

        // The engine finds no unique date back under 30/360.
        dt.SelectedDayCount = "30/360";
        // Changing the day count re-runs the Dt2 solve with the 100-day count still entered.
        dt.ComputeCommand.Execute(null);
        Assert.True(dt.HasError);
    }

    [Fact]
    public void Tax_rates_add_activate_and_restore_presets()
    {
        var tax = Sheet<TaxRatesWorksheetViewModel>(FinancialWorksheetTarget.TaxRates);
        tax.AddRowCommand.Execute(null);
        var added = tax.Rows[^1];
        added.Name = "Hotel";
        added.RateText = "7";
        // ActivateCommand takes the row itself as its parameter. With a 7% rate, the summary shows
        // 107.00.
        tax.ActivateCommand.Execute(added);
        Assert.Same(added, tax.Active);
        Assert.Contains("107.00", tax.ActiveSummary);

        // A negative rate on a row raises the sheet-level error flag right away, without any
        // command.
        added.RateText = "-3";
        Assert.True(tax.TaxRatesHasError);

        tax.RestorePresetsCommand.Execute(null);
        // Restoring presets here leaves no rows, and also clears the active row and the error
        // flag.
        Assert.Empty(tax.Rows);
        Assert.False(tax.TaxRatesHasError);
        Assert.Null(tax.Active);
    }

    [Fact]
    public void Statistics_rows_give_the_means_and_the_regression()
    {
        var st = Sheet<StatisticsWorksheetViewModel>(FinancialWorksheetTarget.Statistics);
        // One AddRow is enough for the loop to fill rows 0 to 2, so the sheet must start with at
        // least two rows.
        st.AddRowCommand.Execute(null);
        (string X, string Y)[] data = [("1", "3"), ("2", "5"), ("3", "7")];
        for (var i = 0; i < 3; i++)
            (st.Rows[i].XText, st.Rows[i].YText) = data[i];
        st.ComputeCommand.Execute(null);
        Assert.Equal("x̄ 2   ȳ 5", st.ResultText);
        // The points lie exactly on y = 2x + 1, so the regression's slope is 2 and its intercept
        // 1.
        Assert.StartsWith("y = 2·x + 1", st.ResultMeta);

        // A non-numeric cell makes the whole compute fail and marks that row as invalid.
        st.Rows[1].YText = "five";
        st.ComputeCommand.Execute(null);
        Assert.True(st.HasError);
        Assert.True(st.Rows[1].IsInvalid);
    }

    [Fact]
    public async Task A_printout_goes_on_the_tape_and_through_print_escpos_to_the_printer_stand_in()
    {
        Loan();
        // Printing both writes the lines to the tape and sends bytes to the printer connector's
        // file.
        await _vm.PrintCommand.ExecuteAsync(null);
        Assert.False(_vm.HasError, _vm.ErrorText);
        Assert.Contains(_session.Tape.Entries, e => e.SourceText == "PMT");
        var printed = File.ReadAllBytes(_connectors.Printer.Path);
        // The file must start with these two fixed bytes, and the rest must contain the PMT label
        // as ASCII text.
        Assert.Equal(new byte[] { 0x1B, 0x40 }, printed[..2]);
        Assert.Contains("PMT", System.Text.Encoding.ASCII.GetString(printed));
    }

    [Fact]
    public void A_bad_entry_names_its_field()
    {
        _vm.NText = "abc";
        _vm.SolveCommand.Execute(FinancialRegisterKind.Payment);
        // Parse errors name the register, whatever register was asked to be solved.
        Assert.Equal("N is not a number.", _vm.ErrorText);
    }
}
