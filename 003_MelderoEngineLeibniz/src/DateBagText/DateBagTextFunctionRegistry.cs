using System.Runtime.CompilerServices;

namespace Meldero.Engine.Leibniz.DateBagText;

/// <summary>
/// Internal delegate for date/time, bag, and text function bodies; receives the
/// call arguments as <see cref="Value"/> instances.
/// </summary>
internal delegate EngineResult<Value> DateBagTextFunction(IReadOnlyList<Value> args);

/// <summary>
/// Category names for date/time, bag, and text functions.
/// </summary>
internal static class DateBagTextOps
{
    /// <summary>
    /// Category keys written into descriptors; keep them stable for callers that group functions by
    /// category.
    /// </summary>
    public const string Date = "date.date";
    public const string Duration = "date.duration";
    public const string BusinessDay = "date.businessday";
    public const string Bag = "bag.aggregate";
    public const string BagElementWise = "bag.elementwise";
    public const string BagQuery = "bag.query";
    public const string BagShape = "bag.shape";
    public const string BagConversion = "bag.conversion";
    public const string Text = "text";
    public const string Missing = "missing";
}
