using Meldero.Engine.Leibniz;
using Meldero.Engine.Spreadsheet.StoreRecall;

namespace Meldero.Desktop.Spreadsheet;

/// <summary>004's variable store over the tape session's run context, the variables the calculators share.</summary>
public sealed class SessionVariableStore : IVariableStore
{
    private readonly RunContext _context;
    private readonly HashSet<string> _names = new(StringComparer.Ordinal);

    public SessionVariableStore(RunContext context)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
    }

    public Value? Get(string name) => _context.ResolveVariable(name);

    public void Set(string name, Value value)
    {
        _context.SetVariable(name, value);
        _names.Add(name);
    }

    /// <summary>The names stored through this store (the run context does not list its own).</summary>
    public IReadOnlyCollection<string> Names => _names;
}
