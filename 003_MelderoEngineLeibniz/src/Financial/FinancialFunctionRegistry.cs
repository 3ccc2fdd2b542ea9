/*
 * Holds the named financial functions and dispatches calls to them. On construction, RegisterAll
 * runs each category's Register method, and each of those calls Add with a name, arity bounds, a
 * category tag and a body delegate. TryGet and Enumerate read only the stored descriptors.
 * TryInvoke looks up the name and checks the argument count against the descriptor before the body
 * runs, so a body never sees too few or too many arguments. An unknown name returns false, and any
 * known name returns true, with success or failure carried in the result.
 */
using System.Collections.Generic;
using System.Linq;

namespace Meldero.Engine.Leibniz.Financial;

/// <summary>
/// Registry of the built-in financial functions (TVM, cash flow, bonds,
/// depreciation, interest conversion, profit / breakeven, investment appraisal,
/// tax, currency, date and calendar), keyed by their canonical lower-snake name.
/// Exposed as an <see cref="IFunctionRegistry"/>.
/// </summary>
/// <remarks>
/// Functions operate directly on <see cref="Value"/>s. A call with the wrong
/// number of arguments yields a failed result instead of invoking the function.
/// </remarks>
public sealed class FinancialFunctionRegistry : IFunctionRegistry
{
    /// <summary>
    /// Filled only through Add during construction; no other member writes to it, so every later
    /// call sees the same fixed set.
    /// </summary>
    private readonly Dictionary<string, FinancialFunctionEntry> _entries;

    /// <summary>Creates the registry with the built-in function set registered.</summary>
    public FinancialFunctionRegistry()
    {
        // The ordinal comparer makes lookups case-sensitive and culture-independent, so "NPV" does
        // not find "npv".
        _entries = new Dictionary<string, FinancialFunctionEntry>(StringComparer.Ordinal);
        // A duplicate name makes Add throw, so the constructor fails rather than silently
        // replacing a body.
        RegisterAll();
    }

    /// <inheritdoc />
    public bool TryGet(string name, out FunctionDescriptor desc)
    {
        // A null name throws; a name that isn't registered just returns false.
        ArgumentNullException.ThrowIfNull(name);
        if (_entries.TryGetValue(name, out var entry))
        {
            desc = entry.Descriptor;
            return true;
        }

        // On a miss, desc is null despite its non-nullable type, so callers must check the return
        // value first.
        desc = null!;
        return false;
    }

    /// <inheritdoc />
    public IEnumerable<FunctionDescriptor> Enumerate() => _entries.Values.Select(e => e.Descriptor);

    /// <inheritdoc />
    public bool TryInvoke(string name, IReadOnlyList<Value> args, out EngineResult<Value> result)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(args);
        // False means the name isn't registered here; result is then default and carries no error.
        if (!_entries.TryGetValue(name, out var entry))
        {
            result = default;
            return false;
        }

        var d = entry.Descriptor;
        // Arity is checked here so bodies can index their required arguments directly. For
        // example, tvm_pv with 3 arguments fails with "tvm_pv takes 4..7 argument(s), got 3".
        if (args.Count < d.MinArity || args.Count > d.MaxArity)
        {
            result = EngineResult<Value>.Fail(FinancialErrors.Dimension(
                $"{name} takes {ArityText(d)} argument(s), got {args.Count}"));
            // Returns true because the function exists; the arity failure travels in result, not
            // in the return value.
            return true;
        }

        // The body gets the whole list, including any optional trailing arguments, and handles
        // their absence itself.
        result = entry.Body(args);
        return true;
    }

    /// <summary>
    /// Renders the arity for error text: npv (3,3) gives "3", irr (2,3) gives "2..3", and a maximum
    /// of int.MaxValue shows as "n". The invariant culture keeps the digits the same under any
    /// locale.
    /// </summary>
    private static string ArityText(FunctionDescriptor d) => d.MinArity == d.MaxArity
        ? d.MinArity.ToString(System.Globalization.CultureInfo.InvariantCulture)
        : $"{d.MinArity}..{(d.MaxArity == int.MaxValue ? "n" : d.MaxArity.ToString(System.Globalization.CultureInfo.InvariantCulture))}";

    private void Add(string name, int minArity, int maxArity, string category, FinancialFunction body)
    {
        // Names share one dictionary across all categories, so they must be unique across
        // categories too.
        if (_entries.ContainsKey(name))
        {
            throw new System.InvalidOperationException($"Financial function '{name}' is already registered.");
        }

        _entries[name] = new FinancialFunctionEntry(
            new FunctionDescriptor(name, minArity, maxArity, category, false), body);
    }

    /// <summary>
    /// Each call below must register distinct names, or construction throws from Add.
    /// </summary>
    private void RegisterAll()
    {
        RegisterTvm();
        RegisterCashFlow();
        RegisterBonds();
        RegisterDepreciation();
        RegisterInterest();
        RegisterProfit();
        RegisterInvestment();
        RegisterTax();
        RegisterCurrency();
        RegisterDate();
        RegisterCalendar();
    }

    private void RegisterTvm()
    {
        // The TVM functions share a 4..7 arity, so up to three trailing arguments are optional.
        Add("tvm_n", 4, 7, "fin.tvm", Tvm.N);
        Add("tvm_iy", 4, 7, "fin.tvm", Tvm.Iy);
        Add("tvm_pv", 4, 7, "fin.tvm", Tvm.Pv);
        Add("tvm_pmt", 4, 7, "fin.tvm", Tvm.Pmt);
        Add("tvm_fv", 4, 7, "fin.tvm", Tvm.Fv);
        // amort takes one more required argument than the other TVM functions.
        Add("amort", 5, 8, "fin.tvm", Tvm.Amort);
    }

    private void RegisterCashFlow()
    {
        // npv and nfv take exactly three arguments, while irr also accepts an optional third.
        Add("npv", 3, 3, "fin.cashflow", CashFlow.Npv);
        Add("nfv", 3, 3, "fin.cashflow", CashFlow.Nfv);
        Add("irr", 2, 3, "fin.cashflow", CashFlow.Irr);
        Add("mirr", 4, 4, "fin.cashflow", CashFlow.Mirr);
        Add("pb", 2, 2, "fin.cashflow", CashFlow.Pb);
        Add("dpb", 3, 3, "fin.cashflow", CashFlow.Dpb);
    }

    private void RegisterBonds()
    {
        // bond_ai takes one fewer argument than the other bond functions, 4..6 against 5..7.
        Add("bond_price", 5, 7, "fin.bonds", Bonds.Price);
        Add("bond_yield", 5, 7, "fin.bonds", Bonds.Yield);
        Add("bond_ai", 4, 6, "fin.bonds", Bonds.AccruedInterest);
        Add("bond_duration", 5, 7, "fin.bonds", Bonds.Duration);
        Add("bond_convexity", 5, 7, "fin.bonds", Bonds.Convexity);
    }

    private void RegisterDepreciation()
    {
        Add("dep_sl", 4, 5, "fin.depreciation", Depreciation.Sl);
        Add("dep_syd", 4, 5, "fin.depreciation", Depreciation.Syd);
        Add("dep_db", 5, 6, "fin.depreciation", Depreciation.Db);
        Add("dep_dbx", 5, 6, "fin.depreciation", Depreciation.Dbx);
        Add("dep_slf", 5, 5, "fin.depreciation", Depreciation.Slf);
        Add("dep_dbf", 5, 5, "fin.depreciation", Depreciation.Dbf);
    }

    private void RegisterInterest()
    {
        Add("nom_to_eff", 2, 2, "fin.interest", InterestConversion.NomToEff);
        Add("eff_to_nom", 2, 2, "fin.interest", InterestConversion.EffToNom);
        Add("rate_convert", 3, 3, "fin.interest", InterestConversion.RateConvert);
    }

    private void RegisterProfit()
    {
        Add("cst_from_sel_mar", 2, 2, "fin.profit", ProfitBreakeven.CstFromSelMar);
        Add("sel_from_cst_mar", 2, 2, "fin.profit", ProfitBreakeven.SelFromCstMar);
        Add("mar_from_cst_sel", 2, 2, "fin.profit", ProfitBreakeven.MarFromCstSel);
        Add("markup", 2, 2, "fin.profit", ProfitBreakeven.Markup);
        Add("pct_change", 2, 3, "fin.profit", ProfitBreakeven.PctChange);
        Add("new_from_old_pct", 2, 3, "fin.profit", ProfitBreakeven.NewFromOldPct);
        Add("old_from_new_pct", 2, 3, "fin.profit", ProfitBreakeven.OldFromNewPct);
        Add("breakeven_q", 3, 3, "fin.profit", ProfitBreakeven.BreakevenQ);
        Add("breakeven_sales", 3, 3, "fin.profit", ProfitBreakeven.BreakevenSales);
        Add("profit", 4, 4, "fin.profit", ProfitBreakeven.Profit);
    }

    private void RegisterInvestment()
    {
        Add("dcf", 3, 4, "fin.investment", ExtendedInvestment.Dcf);
        // Every Black–Scholes price and Greek takes exactly five arguments.
        Add("bs_call", 5, 5, "fin.investment", ExtendedInvestment.BsCall);
        Add("bs_put", 5, 5, "fin.investment", ExtendedInvestment.BsPut);
        Add("bs_delta_call", 5, 5, "fin.investment", ExtendedInvestment.BsDeltaCall);
        Add("bs_delta_put", 5, 5, "fin.investment", ExtendedInvestment.BsDeltaPut);
        Add("bs_gamma", 5, 5, "fin.investment", ExtendedInvestment.BsGamma);
        Add("bs_theta_call", 5, 5, "fin.investment", ExtendedInvestment.BsThetaCall);
        Add("bs_theta_put", 5, 5, "fin.investment", ExtendedInvestment.BsThetaPut);
        Add("bs_vega", 5, 5, "fin.investment", ExtendedInvestment.BsVega);
        Add("bs_rho_call", 5, 5, "fin.investment", ExtendedInvestment.BsRhoCall);
        Add("bs_rho_put", 5, 5, "fin.investment", ExtendedInvestment.BsRhoPut);
        Add("sharpe", 3, 3, "fin.investment", ExtendedInvestment.Sharpe);
        Add("sortino", 3, 3, "fin.investment", ExtendedInvestment.Sortino);
        Add("wacc", 6, 6, "fin.investment", ExtendedInvestment.Wacc);
        Add("eaa", 3, 3, "fin.investment", ExtendedInvestment.Eaa);
        Add("profitability_index", 2, 2, "fin.investment", ExtendedInvestment.ProfitabilityIndex);
        Add("xnpv", 3, 3, "fin.investment", ExtendedInvestment.Xnpv);
        Add("xirr", 2, 3, "fin.investment", ExtendedInvestment.Xirr);
    }

    private void RegisterTax()
    {
        Add("add_tax", 2, 3, "fin.tax", Tax.AddTax);
        Add("strip_tax", 2, 2, "fin.tax", Tax.StripTax);
        Add("tax_amount", 2, 2, "fin.tax", Tax.TaxAmount);
        Add("tax_from_gross", 2, 2, "fin.tax", Tax.TaxFromGross);
        Add("tax_rate", 2, 2, "fin.tax", Tax.TaxRate);
    }

    private void RegisterCurrency()
    {
        Add("convert", 3, 4, "fin.currency", Currency.Convert);
        Add("exchange_rate", 2, 3, "fin.currency", Currency.ExchangeRate);
    }

    private void RegisterDate()
    {
        // The date category registers a single function with an optional third argument.
        Add("date_from_dbd", 2, 3, "fin.date", DateFunctions.DateFromDbd);
    }

    private void RegisterCalendar()
    {
        // Each calendar function takes one date, except fiscal_quarter, which also takes a start
        // month.
        Add("quarter_end", 1, 1, "fin.calendar", FiscalCalendar.QuarterEnd);
        Add("month_end", 1, 1, "fin.calendar", FiscalCalendar.MonthEnd);
        Add("year_end", 1, 1, "fin.calendar", FiscalCalendar.YearEnd);
        Add("is_quarter_end", 1, 1, "fin.calendar", FiscalCalendar.IsQuarterEnd);
        Add("is_month_end", 1, 1, "fin.calendar", FiscalCalendar.IsMonthEnd);
        Add("fiscal_quarter", 2, 2, "fin.calendar", FiscalCalendar.FiscalQuarter);
    }
}
