/*
 * Matrix editors keep their entries as a flat row-major list of cell texts, and TryRead parses
 * them into decimals and builds an engine matrix through the "construct" function. RunOperation
 * reads the target editor, or both editors for binary operations. It adds k, r or c as the
 * operation kind needs, invokes the named engine function and puts the answer at the front of
 * Results as a new card. A list answer made only of matrices is split into one card per matrix.
 * Matrix cards can be loaded back into A or B, and each failure only sets ActionTraceText.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MathNet.Numerics.LinearAlgebra;
using Meldero.Engine.Leibniz;

namespace Meldero.Desktop.ViewModels.Engineer;

/// <summary>One editable entry of a matrix or vector editor.</summary>
public sealed partial class MatrixCellViewModel : ObservableObject
{
    /// <summary>
    /// Raw text as typed; it is parsed only when an operation reads the editor, so a non-number
    /// stays here until then.
    /// </summary>
    [ObservableProperty]
    private string _text;

    public MatrixCellViewModel(string text = "0")
    {
        _text = text;
    }
}

/// <summary>A matrix editor (A or B): its cells row by row and its shape, 1×1 to 6×6.</summary>
public sealed partial class MatrixInputViewModel : ObservableObject
{
    /// <summary>
    /// Resize clamps both dimensions to 1..MaxSize, so every shape change, including Load of a
    /// larger result, stays within 6×6.
    /// </summary>
    public const int MaxSize = 6;

    /// <summary>
    /// RowCount and ColumnCount are still 0 here, so the first Resize finds no old entries and
    /// fills every cell with "0".
    /// </summary>
    public MatrixInputViewModel(string label, int rows, int columns)
    {
        Label = label;
        Resize(rows, columns);
    }

    public string Label { get; }

    /// <summary>
    /// Row-major: cell (r, c) is at index r * ColumnCount + c, which Resize, Fill, CopyFrom and
    /// TryRead all rely on.
    /// </summary>
    public ObservableCollection<MatrixCellViewModel> Cells { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DimensionLabel), nameof(ShapeLabel), nameof(CanSeedIdentity))]
    private int _rowCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DimensionLabel), nameof(ShapeLabel), nameof(CanSeedIdentity))]
    private int _columnCount;

    public string DimensionLabel => $"{RowCount} × {ColumnCount}";

    public string ShapeLabel => $"{Label}: {RowCount} × {ColumnCount}" + (CanSeedIdentity ? " · square" : string.Empty);

    /// <summary>
    /// Also gates SeedIdentity and the " · square" suffix of ShapeLabel.
    /// </summary>
    public bool CanSeedIdentity => RowCount == ColumnCount;

    [RelayCommand]
    private void AddRow() => Resize(RowCount + 1, ColumnCount);

    /// <summary>
    /// At one row the clamp keeps the shape, but the cells are still rebuilt from their texts.
    /// </summary>
    [RelayCommand]
    private void RemoveRow() => Resize(RowCount - 1, ColumnCount);

    [RelayCommand]
    private void AddColumn() => Resize(RowCount, ColumnCount + 1);

    [RelayCommand]
    private void RemoveColumn() => Resize(RowCount, ColumnCount - 1);

    /// <summary>A new shape keeps the entries that still fit; new ones are 0.</summary>
    public void Resize(int rows, int columns)
    {
        // RemoveColumn at 1 column asks for 0 and gets 1; AddRow at 6 rows asks for 7 and gets 6.
        rows = Math.Clamp(rows, 1, MaxSize);
        columns = Math.Clamp(columns, 1, MaxSize);
        // The old texts and old shape must be taken before Cells is cleared, since the old index r
        // * oldColumns + c depends on the old column count.
        var old = Cells.Select(c => c.Text).ToArray();
        var (oldRows, oldColumns) = (RowCount, ColumnCount);
        Cells.Clear();
        // Going from 2×3 to 3×2 keeps (0,0), (0,1), (1,0) and (1,1) from old indices 0, 1, 3 and
        // 4, and makes row 2 zeros. Every cell is a new object, so earlier cell references are
        // dropped.
        for (var r = 0; r < rows; r++)
            for (var c = 0; c < columns; c++)
                Cells.Add(new MatrixCellViewModel(r < oldRows && c < oldColumns ? old[r * oldColumns + c] : "0"));
        RowCount = rows;
        ColumnCount = columns;
    }

    /// <summary>Each cell from the entry function of its row and column.</summary>
    public void Fill(Func<int, int, string> entry)
    {
        // Index i maps back to row i / ColumnCount and column i % ColumnCount; with 3 columns, i =
        // 4 is row 1, column 1.
        for (var i = 0; i < Cells.Count; i++)
            Cells[i].Text = entry(i / ColumnCount, i % ColumnCount);
    }

    public void Load(Matrix<double> m)
    {
        Resize(m.RowCount, m.ColumnCount);
        // Resize cuts a result larger than 6×6 to its top-left block, and Fill then reads only
        // entries inside that block. Any true minus sign in the formatted number becomes an ASCII
        // hyphen-minus.
        Fill((r, c) => EngineerValues.Number(m[r, c]).Replace('−', '-'));
    }

    public void CopyFrom(MatrixInputViewModel other)
    {
        // Resize comes first so Fill walks this editor's new cells, which then match the other's
        // shape index for index.
        Resize(other.RowCount, other.ColumnCount);
        Fill((r, c) => other.Cells[r * other.ColumnCount + c].Text);
    }

    /// <summary>The entries as the engine takes them, or the first entry that is no number.</summary>
    public bool TryRead(out Value matrix, out string error)
    {
        var rows = new List<IReadOnlyList<decimal>>();
        for (var r = 0; r < RowCount; r++)
        {
            var row = new List<decimal>();
            for (var c = 0; c < ColumnCount; c++)
            {
                // The first bad cell stops the read; its position is reported 1-based, e.g. B[1,3]
                // for row 0, column 2.
                if (!EngineerValues.TryParse(Cells[r * ColumnCount + c].Text, out var v))
                {
                    matrix = Value.Missing();
                    error = $"{Label}[{r + 1},{c + 1}] is not a number.";
                    return false;
                }
                row.Add(v);
            }
            rows.Add(row);
        }
        // The engine builds the matrix from the rows; a failure there is reported through
        // EngineerValues.Error and the out value is Missing.
        var built = EngineerValues.Invoke("construct", EngineerValues.Rows(rows));
        matrix = built.IsSuccess ? built.Value : Value.Missing();
        error = built.IsSuccess ? string.Empty : EngineerValues.Error(built.Error);
        return built.IsSuccess;
    }
}

/// <summary>
/// One operation button: the engine function it calls and how it takes its operands. An operation
/// the engine does not have is shown disabled with its <see cref="UnavailableNote"/>.
/// </summary>
public sealed record MatrixOperation(string Label, string Function, MatrixOperandKind Operand, string? UnavailableNote = null)
{
    /// <summary>
    /// Disabled buttons still appear, and RunOperation ignores them.
    /// </summary>
    public bool IsEnabled => UnavailableNote is null;
}

/// <summary>One result card: a scalar line or a matrix, the newest accented.</summary>
public sealed partial class MatrixResultCard : ObservableObject
{
    public MatrixResultCard(string label, Value value)
    {
        Label = label;
        Value = value;
        // Display strings are worked out once here; after construction only IsNewest changes.
        IsMatrix = value.Kind == ValueKind.Matrix;
        MatrixCells = IsMatrix ? EngineerValues.Cells(value.AsMatrix) : Array.Empty<IReadOnlyList<string>>();
        ScalarValue = IsMatrix ? string.Empty : EngineerValues.Text(value);
    }

    public string Label { get; }
    public Value Value { get; }
    public bool IsMatrix { get; }
    public bool IsScalar => !IsMatrix;
    public string ScalarValue { get; }
    public IReadOnlyList<IReadOnlyList<string>> MatrixCells { get; }

    [ObservableProperty]
    private bool _isNewest;
}

/// <summary>
/// The Matrix surface: two editors A and B, the parameters k, r and c, the operation groups over
/// the engine's matrix functions, and the result cards (newest first) that can be taken back as A or B.
/// Unary operations act on the target editor (A or B).
/// </summary>
public sealed partial class EngineerMatrixViewModel : ObservableObject
{
    /// <summary>
    /// Note attached to the operations listed without engine support, which disables their buttons.
    /// </summary>
    private const string NotInEngine = "The matrix engine has no such routine yet.";

    public EngineerMatrixViewModel()
    {
        MatrixA = new MatrixInputViewModel("A", 2, 2);
        MatrixB = new MatrixInputViewModel("B", 2, 2);
    }

    public MatrixInputViewModel MatrixA { get; }
    public MatrixInputViewModel MatrixB { get; }

    [ObservableProperty]
    private string _kText = "2";

    [ObservableProperty]
    private string _rowText = "1";

    [ObservableProperty]
    private string _columnText = "4";

    /// <summary>
    /// Chooses which editor unary operations read; false means A.
    /// </summary>
    [ObservableProperty]
    private bool _isTargetB;

    [ObservableProperty]
    private string _actionTraceText = string.Empty;

    /// <summary>
    /// Each entry gives the button and result label, the engine function called, and the operand
    /// kind that decides the argument list in RunOperation.
    /// </summary>
    public IReadOnlyList<MatrixOperation> PropertyCards { get; } =
    [
        new("det", "det", MatrixOperandKind.Unary),
        new("trace", "trace", MatrixOperandKind.Unary),
        new("rank", "rank", MatrixOperandKind.Unary),
        new("nullity", "nullity", MatrixOperandKind.Unary),
        new("‖·‖ norm", "norm", MatrixOperandKind.Unary),
        new("rcond", "rcond", MatrixOperandKind.Unary, NotInEngine),
    ];

    public IReadOnlyList<MatrixOperation> TransformCards { get; } =
    [
        new("transpose", "transpose", MatrixOperandKind.Unary),
        new("inverse", "inverse", MatrixOperandKind.Unary),
        new("rref", "rref", MatrixOperandKind.Unary),
        new("ref", "ref", MatrixOperandKind.Unary),
        new("Aⁿ (n = k)", "matpow", MatrixOperandKind.UnaryWithIntExponent),
        new("k·A", "matrix_scalar_mul", MatrixOperandKind.UnaryWithScalar),
        new("reshape r×c", "reshape", MatrixOperandKind.UnaryWithReshape),
        new("pinv", "pinv", MatrixOperandKind.Unary, NotInEngine),
    ];

    public IReadOnlyList<MatrixOperation> SolutionCards { get; } =
    [
        new("A + B", "matrix_add", MatrixOperandKind.Binary),
        new("A − B", "matrix_sub", MatrixOperandKind.Binary),
        new("A · B", "matrix_mul", MatrixOperandKind.Binary),
        new("solve A·X = B", "solvematrix", MatrixOperandKind.Binary),
    ];

    public IReadOnlyList<MatrixOperation> DecompositionCards { get; } =
    [
        new("LU", "lu", MatrixOperandKind.Unary),
        new("QR", "qr", MatrixOperandKind.Unary),
        new("SVD", "svd", MatrixOperandKind.Unary),
        new("Cholesky", "cholesky", MatrixOperandKind.Unary),
        new("Hessenberg", "hessenberg", MatrixOperandKind.Unary, NotInEngine),
        new("Schur", "schur", MatrixOperandKind.Unary, NotInEngine),
    ];

    public IReadOnlyList<MatrixOperation> SpectralCards { get; } =
    [
        new("eigenvalues", "eigenvalues", MatrixOperandKind.Unary),
        new("eigenvectors", "eigenvectors", MatrixOperandKind.Unary),
        new("char poly", "charpoly", MatrixOperandKind.Unary),
    ];

    public ObservableCollection<MatrixResultCard> Results { get; } = new();

    public bool HasResults => Results.Count > 0;

    private MatrixInputViewModel Target => IsTargetB ? MatrixB : MatrixA;

    /// <summary>
    /// Any parameter other than "B", including null, selects A.
    /// </summary>
    [RelayCommand]
    private void SelectTarget(string? target) => IsTargetB = target == "B";

    [RelayCommand]
    private void SwapEditors()
    {
        // A temporary copy is needed because copying B into A first would lose A's entries before
        // B could receive them.
        var a = new MatrixInputViewModel("A", 1, 1);
        a.CopyFrom(MatrixA);
        MatrixA.CopyFrom(MatrixB);
        MatrixB.CopyFrom(a);
    }

    [RelayCommand]
    private void SeedIdentity(MatrixInputViewModel? editor)
    {
        // Only square editors can take the identity; others are left unchanged.
        if (editor is { CanSeedIdentity: true })
            editor.Fill((r, c) => r == c ? "1" : "0");
    }

    [RelayCommand]
    private void SeedZeros(MatrixInputViewModel? editor) => editor?.Fill((_, _) => "0");

    /// <summary>
    /// The trimmed k text is written without being checked; a non-number is reported when an
    /// operation reads the editor.
    /// </summary>
    [RelayCommand]
    private void SeedKMatrix(MatrixInputViewModel? editor) => editor?.Fill((_, _) => KText.Trim());

    [RelayCommand]
    private void RunOperation(MatrixOperation? operation)
    {
        if (operation is null || !operation.IsEnabled)
            return;
        var target = Target;
        // The target editor is read first for every kind, so a bad entry there stops even a binary
        // operation.
        if (!target.TryRead(out var a, out var error))
        {
            ActionTraceText = error;
            return;
        }
        Value[] args;
        string label;
        switch (operation.Operand)
        {
            case MatrixOperandKind.Binary:
                // Binary operations always take A then B, whatever the target; the earlier read of
                // a is replaced.
                if (!MatrixA.TryRead(out a, out error) || !MatrixB.TryRead(out var b, out error))
                {
                    ActionTraceText = error;
                    return;
                }
                args = [a, b];
                label = operation.Label;
                break;
            case MatrixOperandKind.UnaryWithScalar or MatrixOperandKind.UnaryWithIntExponent:
                if (!EngineerValues.TryParse(KText, out var k))
                {
                    ActionTraceText = "k is not a number.";
                    return;
                }
                // The scalar product takes k first ([k, A]) while the exponent kind takes the
                // matrix first ([A, k]). With k = 3 and target A, the labels read "A^3" for matpow
                // and "3·A" otherwise.
                args = operation.Operand == MatrixOperandKind.UnaryWithScalar ? [Value.Decimal(k), a] : [a, Value.Decimal(k)];
                label = operation.Function == "matpow" ? $"{target.Label}^{EngineerValues.Number(k)}" : $"{EngineerValues.Number(k)}·{target.Label}";
                break;
            case MatrixOperandKind.UnaryWithReshape:
                if (!EngineerValues.TryParse(RowText, out var r) || !EngineerValues.TryParse(ColumnText, out var c))
                {
                    ActionTraceText = "r and c must be numbers.";
                    return;
                }
                // With the defaults r = 1 and c = 4, a 2×2 editor is asked to become a 1×4 matrix.
                args = [a, Value.Decimal(r), Value.Decimal(c)];
                label = $"reshape({target.Label}, {r}, {c})";
                break;
            default:
                args = [a];
                label = $"{operation.Label}({target.Label})";
                break;
        }

        var result = EngineerValues.Invoke(operation.Function, args);
        if (!result.IsSuccess)
        {
            // Engine errors are shown only in the trace line, prefixed with the operation label;
            // no card is added.
            ActionTraceText = label + ": " + EngineerValues.Error(result.Error);
            return;
        }
        // A decomposition answers a list of matrices: each gets its own card.
        var value = result.Value;
        if (value.Kind == ValueKind.Bag && value.AsBag.Count > 0 && value.AsBag.All(v => v.Kind == ValueKind.Matrix))
        {
            // Cards go in from last to first because each AddResult inserts at the top. For a
            // three-matrix answer, [3], [2] and [1] are added in that order, so [1] ends up first
            // and newest.
            for (var i = value.AsBag.Count - 1; i >= 0; i--)
                AddResult($"{label} [{i + 1}]", value.AsBag[i]);
        }
        else
        {
            AddResult(label, value);
        }
        // Matrix and list answers show only the label, as their content is on the cards; a scalar
        // shows "label = value".
        ActionTraceText = value.Kind == ValueKind.Matrix || value.Kind == ValueKind.Bag ? label : $"{label} = {EngineerValues.Text(value)}";
    }

    private void AddResult(string label, Value value)
    {
        // Only the card just inserted is left marked newest.
        foreach (var card in Results)
            card.IsNewest = false;
        Results.Insert(0, new MatrixResultCard(label, value) { IsNewest = true });
        // HasResults is computed from Results.Count, so it has to be raised by hand after each
        // change to the collection.
        OnPropertyChanged(nameof(HasResults));
    }

    [RelayCommand]
    private void ClearResults()
    {
        Results.Clear();
        ActionTraceText = string.Empty;
        OnPropertyChanged(nameof(HasResults));
    }

    [RelayCommand]
    private void UseAsA(MatrixResultCard? card)
    {
        // Scalar cards have nothing to load, so they are ignored.
        if (card is { IsMatrix: true })
            MatrixA.Load(card.Value.AsMatrix);
    }

    [RelayCommand]
    private void UseAsB(MatrixResultCard? card)
    {
        if (card is { IsMatrix: true })
            MatrixB.Load(card.Value.AsMatrix);
    }
}
