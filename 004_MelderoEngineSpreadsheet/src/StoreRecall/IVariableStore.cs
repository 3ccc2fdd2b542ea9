using Meldero.Engine.Leibniz;

namespace Meldero.Engine.Spreadsheet.StoreRecall;

/// <summary>
/// A name→value map backing a formula's <c>store</c>/<c>recall</c> operations.
/// </summary>
public interface IVariableStore
{
    /// <summary>
    /// The stored value for <paramref name="name"/>, or <c>null</c> if no such variable exists.</summary>
    Value? Get(string name);

    /// <summary>
    /// Overwrites <paramref name="name"/>'s stored value wholesale.</summary>
    void Set(string name, Value value);

    /// <summary>
    /// Every variable currently stored.</summary>
    IReadOnlyCollection<string> Names { get; }
}
