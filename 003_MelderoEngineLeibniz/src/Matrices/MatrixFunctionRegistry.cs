/*
 * Maps names of matrix functions to their implementations and serves them through the
 * IFunctionRegistry lookups. The constructor fills a case-sensitive dictionary once through
 * RegisterAll, and the lookup and invocation methods only read it after that. Each entry holds
 * either a plain body or a cancellable body. TryInvoke runs only plain bodies, on the calling
 * thread, while TryInvokeAsync runs either kind through the supplied dispatcher. Both invocation
 * paths check the argument count against the descriptor first and report a mismatch as a failed
 * result, not as a missing function.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Meldero.Engine.Connectors;

namespace Meldero.Engine.Leibniz.Matrices;

public sealed class MatrixFunctionRegistry : IFunctionRegistry
{
    /// <summary>
    /// The ordinal comparer makes names case-sensitive, so "det" and "Det" are separate keys, and
    /// RegisterAll adds each capitalised alias as its own entry.
    /// </summary>
    private readonly Dictionary<string, MatrixFunctionEntry> _entries = new(StringComparer.Ordinal);

    public MatrixFunctionRegistry()
    {
        // Any name registered twice throws InvalidOperationException here, so construction itself
        // fails.
        RegisterAll();
    }

    public bool TryGet(string name, out FunctionDescriptor desc)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (_entries.TryGetValue(name, out MatrixFunctionEntry entry))
        {
            desc = entry.Descriptor;
            return true;
        }

        desc = null;
        return false;
    }

    public IEnumerable<FunctionDescriptor> Enumerate() => _entries.Values.Select(static e => e.Descriptor);

    public bool IsCancellable(string name) => _entries.TryGetValue(name, out MatrixFunctionEntry entry) && entry.IsCancellable;

    public bool TryInvoke(string name, IReadOnlyList<Value> args, out EngineResult<Value> result)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(args);
        // A cancellable entry has a null Body, so it is reported as not found here and can only be
        // run through TryInvokeAsync.
        if (!_entries.TryGetValue(name, out MatrixFunctionEntry entry) || entry.Body == null)
        {
            result = default;
            return false;
        }

        // A wrong argument count still returns true, because the function exists. The caller gets
        // the failed result that CheckArity built rather than a "not found".
        if (!CheckArity(entry.Descriptor, args.Count, out result))
        {
            return true;
        }

        result = entry.Body(args);
        return true;
    }

    public bool TryInvokeAsync(
        string name,
        IReadOnlyList<Value> args,
        IEngineDispatcher dispatcher,
        CancellationToken ct,
        out Task<EngineResult<Value>> result)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(dispatcher);
        if (!_entries.TryGetValue(name, out MatrixFunctionEntry entry))
        {
            result = null;
            return false;
        }

        // Arity errors are wrapped in an already-completed task, so the dispatcher is never called
        // for them.
        if (!CheckArity(entry.Descriptor, args.Count, out EngineResult<Value> bad))
        {
            result = Task.FromResult(bad);
            return true;
        }

        MatrixCancellableFunction cancellable = entry.CancellableBody;
        if (cancellable != null)
        {
            // Only the cancellable body receives the dispatcher's token. Cancellation that arrives
            // through ct is left to the dispatcher and the body.
            result = dispatcher.DispatchAsync(token => cancellable(args, token), ct);
            return true;
        }

        MatrixFunction body = entry.Body;
        // A plain body ignores the token, so once it has started, it runs to completion.
        result = dispatcher.DispatchAsync(_ => body(args), ct);
        return true;
    }

    private static bool CheckArity(FunctionDescriptor d, int argCount, out EngineResult<Value> result)
    {
        // For example, "reshape" called with 2 arguments fails with "reshape takes 3 argument(s),
        // got 2". "list_to_mat" called with 0 arguments fails with "list_to_mat takes 1..n
        // argument(s), got 0".
        if (argCount < d.MinArity || argCount > d.MaxArity)
        {
            result = EngineResult<Value>.Fail(
                MatrixErrors.Dimension($"{d.Name} takes {ArityText(d)} argument(s), got {argCount}"));
            return false;
        }

        result = default;
        return true;
    }

    private static string ArityText(FunctionDescriptor d)
    {
        if (d.MinArity != d.MaxArity)
        {
            // An open upper bound of int.MaxValue is printed as "n". Otherwise both bounds are
            // printed with the invariant culture, giving text such as "1..2" for norm.
            return $"{d.MinArity}..{(d.MaxArity == int.MaxValue ? "n" : d.MaxArity.ToString(CultureInfo.InvariantCulture))}";
        }

        return d.MinArity.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Duplicate names throw instead of overwriting, so a registration error in RegisterAll shows
    /// up at construction rather than as a silently replaced function.
    /// </summary>
    private void AddSync(string name, int minArity, int maxArity, MatrixFunction body)
    {
        if (_entries.ContainsKey(name))
        {
            throw new InvalidOperationException($"Matrix function '{name}' is already registered.");
        }

        _entries[name] = new MatrixFunctionEntry(
            new FunctionDescriptor(name, minArity, maxArity, "matrix", false),
            body,
            null);
    }

    /// <summary>
    /// Every alias shares the same descriptor bounds and the same body delegate. Each alias still
    /// gets its own descriptor carrying its own name, so arity messages show the name the caller
    /// used.
    /// </summary>
    private void AddSyncAliases(int minArity, int maxArity, MatrixFunction body, params string[] names)
    {
        foreach (string n in names)
        {
            AddSync(n, minArity, maxArity, body);
        }
    }

    private void AddCancellable(string name, int minArity, int maxArity, MatrixCancellableFunction body)
    {
        if (_entries.ContainsKey(name))
        {
            throw new InvalidOperationException($"Matrix function '{name}' is already registered.");
        }

        // The plain body is left null, which is what keeps these entries out of TryInvoke.
        _entries[name] = new MatrixFunctionEntry(
            new FunctionDescriptor(name, minArity, maxArity, "matrix", false),
            null,
            body);
    }

    private void RegisterAll()
    {
        // Construction and access
        AddSyncAliases(1, 1, MatrixOps.Construct, "construct", "Mat");
        AddSync("identity", 1, 1, MatrixOps.Identity);
        AddSync("Identity", 1, 1, MatrixOps.Identity);
        AddSync("alloc", 2, 2, MatrixOps.Alloc);
        AddSyncAliases(2, 2, MatrixOps.Fill, "fill", "Fill");
        AddSyncAliases(3, 3, MatrixOps.Access, "access");
        AddSyncAliases(1, 1, MatrixOps.Dim, "dim", "Dim");
        AddSyncAliases(2, 2, MatrixOps.Augment, "augment", "Augment");

        // Arithmetic
        AddSync("matrix_add", 2, 2, MatrixOps.Add);
        AddSync("matrix_sub", 2, 2, MatrixOps.Subtract);
        AddSync("matrix_mul", 2, 2, MatrixOps.Multiply);
        AddSync("matrix_scalar_mul", 2, 2, MatrixOps.ScalarMultiply);
        AddSync("matrix_scalar_div", 2, 2, MatrixOps.ScalarDivide);
        AddSync("ELEM_MUL", 2, 2, MatrixOps.ElemMul);
        AddSync("ELEM_DIV", 2, 2, MatrixOps.ElemDiv);
        AddSync("ELEM_POW", 2, 2, MatrixOps.ElemPow);

        // Transformation and solving
        AddSyncAliases(1, 1, MatrixOps.Transpose, "transpose", "Trn");
        AddSyncAliases(1, 1, MatrixOps.Det, "det", "Det");
        AddSyncAliases(1, 1, MatrixOps.Inverse, "inverse");
        AddSync("solvematrix", 2, 2, MatrixOps.Solve);
        AddSync("rank", 1, 1, MatrixOps.Rank);
        AddSync("nullity", 1, 1, MatrixOps.Nullity);
        AddSyncAliases(1, 1, MatrixOps.Kernel, "kernel", "nullspace");
        AddSyncAliases(1, 1, MatrixOps.Ref, "ref", "Ref");
        AddSyncAliases(1, 1, MatrixOps.Rref, "rref", "Rref");
        AddSync("matexp", 1, 1, MatrixOps.MatExp);
        AddSync("matpow", 2, 2, MatrixOps.MatPow);
        AddSyncAliases(2, 2, MatrixOps.Kron, "kron", "Kronecker");

        // Reshaping, norms and invariants
        AddSync("vec", 1, 1, MatrixOps.Vec);
        AddSync("reshape", 3, 3, MatrixOps.Reshape);
        // The maximum of int.MaxValue gives list_to_mat an unbounded argument count of at least
        // one.
        AddSyncAliases(1, int.MaxValue, MatrixOps.ListToMat, "list_to_mat");
        AddSync("mat_to_list", 2, 2, MatrixOps.MatToList);
        AddSyncAliases(1, 2, MatrixOps.Norm, "norm", "Norm");
        AddSync("trace", 1, 1, MatrixOps.Trace);
        AddSync("charpoly", 1, 1, MatrixOps.CharPoly);

        // Decompositions and transforms: cancellable
        AddCancellable("lu", 1, 1, MatrixDecompositions.Lu);
        AddCancellable("qr", 1, 1, MatrixDecompositions.Qr);
        AddCancellable("svd", 1, 1, MatrixDecompositions.Svd);
        AddCancellable("fft", 1, 1, MatrixDecompositions.Fft);
        AddCancellable("ifft", 1, 1, MatrixDecompositions.Ifft);
        AddCancellable("cholesky", 1, 1, MatrixDecompositions.Cholesky);
        AddCancellable("eigenvalues", 1, 1, MatrixDecompositions.Eigenvalues);
        AddCancellable("eigenvectors", 1, 1, MatrixDecompositions.Eigenvectors);
    }
}
