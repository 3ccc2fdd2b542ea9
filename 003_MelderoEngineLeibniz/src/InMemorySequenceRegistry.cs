using Meldero.Engine.Leibniz.Ir;

namespace Meldero.Engine.Leibniz;

/// <summary>
/// The stock <see cref="ISequenceRegistry"/>: a case-sensitive in-memory map from a script's
/// name to its compiled sequence. An embedding host composes several of these — or supplies its
/// own — behind one <see cref="ISequenceRegistry"/>; the engine only depends on the interface.
/// </summary>
public sealed class InMemorySequenceRegistry : ISequenceRegistry
{
    // One private gate, rather than a ConcurrentDictionary, so a multi-key invariant (reserved
    // names, future overload checks) stays atomic against a concurrent Register/Clear/TryGet.
    private readonly Dictionary<string, CatenaSequenceFile> _sequences;
    /// <summary>
    /// Guards every access to _sequences; Dictionary is not safe for concurrent writes.
    /// </summary>
    private readonly object _gate = new();

    public InMemorySequenceRegistry(IEqualityComparer<string>? comparer = null)
    {
        // Case-sensitive by default, like the function registries it is composed alongside —
        // otherwise a name could resolve one way in one family and another way in this one
        // depending on the host's casing alone.
        _sequences = new Dictionary<string, CatenaSequenceFile>(comparer ?? StringComparer.Ordinal);
    }

    public void Register(CatenaSequenceFile file)
    {
        // Checked before touching file.Sequence, so a null file reports the file argument rather
        // than a null dereference.
        ArgumentNullException.ThrowIfNull(file);

        if (file.Sequence is null)
        {
            throw new ArgumentException("the sequence file has no sequence definition", nameof(file));
        }

        // The embedded name goes through the same blank and reserved-word checks as an explicit
        // name.
        Register(file.Sequence.Name, file);
    }

    /// <summary>
    /// Registers <paramref name="file"/> under an explicit <paramref name="name"/> rather than
    /// the name embedded in it — lets a caller load one <c>.catena</c> file's sequences under a
    /// caller-chosen name (or merge several files under a shared prefix).
    /// </summary>
    public void Register(string name, CatenaSequenceFile file)
    {
        ArgumentNullException.ThrowIfNull(file);

        // Whitespace-only names are rejected as well as empty ones; a null name also fails here
        // rather than throwing ArgumentNullException.
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("a sequence name must be a non-empty identifier", nameof(name));
        }

        // The shared name predicate, not a per-registry re-spelling of it — see
        // SequenceNameRules (E1005-RESERVED-KEYWORD, spec §13.4).
        if (SequenceNameRules.IsReserved(name))
        {
            throw new ArgumentException($"'{name}' is a reserved word and cannot be used as a sequence name", nameof(name));
        }

        // Overwrites, by design — a host that wants first-wins or a duplicate-registration error
        // instead wraps this class rather than changing it.
        lock (_gate)
        {
            // Last registration for a name wins; no error for duplicates.
            _sequences[name] = file;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _sequences.Clear();
        }
    }

    public bool TryGet(string name, out CatenaSequenceFile? file)
    {
        // Rejects null up front, since Dictionary lookup would throw anyway.
        ArgumentNullException.ThrowIfNull(name);

        lock (_gate)
        {
            if (_sequences.TryGetValue(name, out var found))
            {
                file = found;
                return true;
            }
        }

        file = null;
        return false;
    }

    public bool TryGetDescriptor(string name, out FunctionDescriptor? descriptor)
    {
        ArgumentNullException.ThrowIfNull(name);

        CatenaSequenceFile? file;
        lock (_gate)
        {
            // Only the lookup is locked; the file is read after release, so a concurrent Register
            // can replace the entry without affecting this result.
            if (!_sequences.TryGetValue(name, out file))
            {
                descriptor = null;
                return false;
            }
        }

        // Assumes registration rejected files without a sequence; the Register(name, file)
        // overload does not check this.
        var parameters = file.Sequence!.Params;
        // A null parameter list counts as zero parameters, giving a descriptor of 0 required, 0
        // total.
        var total = parameters?.Count ?? 0;
        int required = 0;
        if (parameters is not null)
        {
            foreach (var p in parameters)
            {
                // Every parameter without a default counts as required, in any position;
                // parameters (a, b=1, c) give required 2, total 3.
                if (p.Default is null) required++;
            }
        }

        // The "sequence" tag marks the family in the descriptor.
        descriptor = new FunctionDescriptor(name, required, total, "sequence");
        return true;
    }
}
