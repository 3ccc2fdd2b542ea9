/*
 * Holds three editable vector banks that share one dimension, a scalar text, and fixed lists of
 * operations, each naming an engine function. Running an operation reads the banks it needs as
 * bags of decimals, calls the named function through EngineerValues.Invoke, and puts the answer on
 * a new card at the top of the results. The dimension is held only in the banks' component counts:
 * Dimension reads bank A, and Resize keeps all three banks the same length, clamped to 2..6. A
 * parse or engine failure goes to Status instead of a card, and a successful run clears Status.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Engine.Leibniz;

namespace Meldero.Desktop.ViewModels.Engineer;

/// <summary>One vector bank (A, B or C): its components.</summary>
public sealed class VectorInputViewModel
{
    /// <summary>
    /// Each given string becomes one component cell, in order, so the number of arguments sets the
    /// bank's starting dimension.
    /// </summary>
    public VectorInputViewModel(string label, params string[] components)
    {
        Label = label;
        foreach (var c in components)
            Components.Add(new MatrixCellViewModel(c));
    }

    public string Label { get; }

    public ObservableCollection<MatrixCellViewModel> Components { get; } = new();

    /// <summary>The components as the engine takes them (a bag of numbers), or the first that is no number.</summary>
    public bool TryRead(out Value vector, out string error)
    {
        // Components are read in order, and reading stops at the first one that does not parse.
        // The error counts from one, so a bad second component of A reads "A[2] is not a number.",
        // and vector is set to Value.Missing() so both out values are always assigned.
        var values = new List<Value>();
        for (var i = 0; i < Components.Count; i++)
        {
            if (!EngineerValues.TryParse(Components[i].Text, out var v))
            {
                vector = Value.Missing();
                error = $"{Label}[{i + 1}] is not a number.";
                return false;
            }
            values.Add(Value.Decimal(v));
        }
        vector = Value.Bag(values);
        error = string.Empty;
        return true;
    }
}

/// <summary>One vector operation: the engine function, the banks it takes, and the dimension it needs.</summary>
public sealed record VectorOperation(string Label, string Function, VectorOperandKind Operand,
    VectorShapeRule Shape = VectorShapeRule.Any, string? UnavailableNote = null)
{
    /// <summary>
    /// An operation that carries an UnavailableNote is disabled, and RunOperation returns at once
    /// for it.
    /// </summary>
    public bool IsEnabled => UnavailableNote is null;
}

/// <summary>One result card: a scalar line or a column vector, the newest accented.</summary>
public sealed partial class VectorResultCard : ObservableObject
{
    public VectorResultCard(string label, Value value)
    {
        Label = label;
        // A bag answer becomes a one-column vector with one text cell per element; any other kind
        // shows as a single scalar line through EngineerValues.Text.
        IsVector = value.Kind == ValueKind.Bag;
        ColumnCells = IsVector
            ? value.AsBag.Select(v => (IReadOnlyList<string>)new[] { EngineerValues.Text(v) }).ToList()
            : Array.Empty<IReadOnlyList<string>>();
        ScalarValue = IsVector ? string.Empty : EngineerValues.Text(value);
    }

    public string Label { get; }
    public bool IsVector { get; }
    public bool IsScalar => !IsVector;
    public string ScalarValue { get; }
    public IReadOnlyList<IReadOnlyList<string>> ColumnCells { get; }

    [ObservableProperty]
    private bool _isNewest;
}

/// <summary>
/// The Vector surface: banks A, B and C of one dimension (2 to 6), a scalar k, the scalar,
/// vector and spectrum operations over the engine's vector functions, and the result cards.
/// </summary>
public sealed partial class EngineerVectorViewModel : ObservableObject
{
    private const int MinDimension = 2;
    private const int MaxDimension = 6;
    private const string NotInEngine = "The vector engine has no such routine yet.";

    /// <summary>
    /// All three banks start at dimension 3, and C starts as the unit vector along the third axis.
    /// </summary>
    public EngineerVectorViewModel()
    {
        Vectors =
        [
            new VectorInputViewModel("A", "0", "0", "0"),
            new VectorInputViewModel("B", "0", "0", "0"),
            new VectorInputViewModel("C", "0", "0", "1"),
        ];
    }

    public IReadOnlyList<VectorInputViewModel> Vectors { get; }

    /// <summary>
    /// Bank A speaks for all three banks, which holds because Resize changes every bank to the same
    /// count.
    /// </summary>
    public int Dimension => Vectors[0].Components.Count;

    public string DimensionLabel => $"ℝ{Superscript(Dimension)}";

    [ObservableProperty]
    private string _scalarText = "2";

    [ObservableProperty]
    private string _status = string.Empty;

    public IReadOnlyList<VectorOperation> ScalarOperations { get; } =
    [
        new("A · B", "dot", VectorOperandKind.Pair),
        new("|A|", "mag", VectorOperandKind.Single),
        new("∠(A, B)", "angle_between", VectorOperandKind.Pair),
        new("A · (B × C)", "triple_scalar", VectorOperandKind.Triple, VectorShapeRule.Only3),
    ];

    public IReadOnlyList<VectorOperation> VectorOperations { get; } =
    [
        new("A × B", "cross", VectorOperandKind.Pair, VectorShapeRule.Only3),
        new("unit A", "unit", VectorOperandKind.Single),
        new("proj A on B", "project", VectorOperandKind.Pair),
        new("A × (B × C)", "triple_vector", VectorOperandKind.Triple, VectorShapeRule.Only3),
        new("k · A", "scale", VectorOperandKind.AWithScalar, UnavailableNote: NotInEngine),
    ];

    public IReadOnlyList<VectorOperation> SpectrumOperations { get; } =
    [
        new("A ⊗ B", "outer", VectorOperandKind.Pair, UnavailableNote: NotInEngine),
    ];

    public ObservableCollection<VectorResultCard> Results { get; } = new();

    public bool HasResults => Results.Count > 0;

    [RelayCommand]
    private void AddDimension() => Resize(Dimension + 1);

    [RelayCommand]
    private void RemoveDimension() => Resize(Dimension - 1);

    private void Resize(int dimension)
    {
        // Because of the clamp, AddDimension at 6 and RemoveDimension at 2 leave the banks
        // unchanged, though the change notices below are still raised.
        dimension = Math.Clamp(dimension, MinDimension, MaxDimension);
        foreach (var vector in Vectors)
        {
            while (vector.Components.Count < dimension)
                vector.Components.Add(new MatrixCellViewModel());
            // Shrinking drops trailing components, so the leading values survive; growing appends
            // blank cells at the end.
            while (vector.Components.Count > dimension)
                vector.Components.RemoveAt(vector.Components.Count - 1);
        }
        // Dimension and DimensionLabel are computed from the banks and raise no notice of their
        // own, so both are announced here after every resize.
        OnPropertyChanged(nameof(Dimension));
        OnPropertyChanged(nameof(DimensionLabel));
    }

    [RelayCommand]
    private void RunOperation(VectorOperation? operation)
    {
        if (operation is null || !operation.IsEnabled)
            return;
        // The shape rule is checked before any bank is read, so a cross product at dimension 4
        // reports the dimension even when some components are not numbers.
        if (operation.Shape == VectorShapeRule.Only3 && Dimension != 3)
        {
            Status = $"{operation.Label} needs vectors of dimension 3.";
            return;
        }
        // The operand kind sets how many banks are passed, always starting from A: Pair passes A
        // and B, Triple passes A, B and C, and Single or AWithScalar pass only A. ScalarText is
        // not read here.
        var count = operation.Operand switch
        {
            VectorOperandKind.Pair => 2,
            VectorOperandKind.Triple => 3,
            _ => 1,
        };
        var args = new Value[count];
        for (var i = 0; i < count; i++)
        {
            if (!Vectors[i].TryRead(out args[i], out var error))
            {
                Status = error;
                return;
            }
        }
        // The operation's Function string is the engine name; a name the dispatcher does not know
        // comes back as a failed result with code E7007-KEY-NOT-FOUND.
        var result = EngineerValues.Invoke(operation.Function, args);
        if (!result.IsSuccess)
        {
            Status = operation.Label + ": " + EngineerValues.Error(result.Error);
            return;
        }
        // Only the card inserted at index 0 keeps the newest accent; every earlier card loses it.
        foreach (var card in Results)
            card.IsNewest = false;
        Results.Insert(0, new VectorResultCard(operation.Label, result.Value) { IsNewest = true });
        Status = string.Empty;
        // HasResults is computed from the collection count, so it must be announced by hand after
        // each insert or clear.
        OnPropertyChanged(nameof(HasResults));
    }

    [RelayCommand]
    private void ClearResults()
    {
        Results.Clear();
        Status = string.Empty;
        OnPropertyChanged(nameof(HasResults));
    }

    /// <summary>
    /// Each decimal digit indexes the superscript table through d - '0', so 3 gives ℝ³. Two-digit
    /// numbers would also work, though the clamp keeps n between 2 and 6.
    /// </summary>
    private static string Superscript(int n) =>
        string.Concat(n.ToString(CultureInfo.InvariantCulture).Select(d => "⁰¹²³⁴⁵⁶⁷⁸⁹"[d - '0']));
}
