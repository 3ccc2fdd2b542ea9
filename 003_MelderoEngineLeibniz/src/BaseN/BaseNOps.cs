using System.Runtime.CompilerServices;

namespace Meldero.Engine.Leibniz.BaseN;

/// <summary>
/// Closed set of unary bitwise operations supported by the BaseN module.
/// </summary>
public enum BaseNUnaryOp
{
    Not,
    Neg,
}

/// <summary>
/// Internal delegate for BaseN function bodies; receives the call arguments
/// as <see cref="Value"/> instances.
/// </summary>
internal delegate EngineResult<Value> BaseNFunction(IReadOnlyList<Value> args);

/// <summary>
/// Names and descriptors for BaseN category-helper functions.
/// </summary>
internal static class BaseNOps
{
    /// <summary>
    /// These strings go into FunctionDescriptor as the category; renaming one changes the category
    /// that callers see.
    /// </summary>
    public const string Bitwise = "basen.bitwise";
    public const string ShiftRotate = "basen.shiftrotate";
    public const string BaseConvert = "basen.convert";
    public const string BitHelpers = "basen.bithelpers";
}
