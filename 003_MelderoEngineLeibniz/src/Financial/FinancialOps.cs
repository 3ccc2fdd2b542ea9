using System.Numerics;

namespace Meldero.Engine.Leibniz.Financial;

/// <summary>
/// Signature of a TI-68 financial function implementation.
/// </summary>
public delegate EngineResult<Value> FinancialFunction(IReadOnlyList<Value> args);

/// <summary>
/// Category names for financial functions.
/// </summary>
internal static class FinancialOps
{
    /// <summary>
    /// Category keys for financial descriptors; keep them stable for callers that group functions
    /// by category.
    /// </summary>
    public const string Tvm = "fin.tvm";
    public const string CashFlow = "fin.cashflow";
    public const string Bonds = "fin.bonds";
    public const string Depreciation = "fin.depreciation";
    public const string Interest = "fin.interest";
    public const string Profit = "fin.profit";
    public const string Investment = "fin.investment";
    public const string Tax = "fin.tax";
    public const string Currency = "fin.currency";
    public const string Date = "fin.date";
    public const string Calendar = "fin.calendar";
}
