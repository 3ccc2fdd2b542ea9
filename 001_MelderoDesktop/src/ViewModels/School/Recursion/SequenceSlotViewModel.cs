using System.Collections.ObjectModel;
using Meldero.Build;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Meldero.Desktop.ViewModels.School.Recursion;

/// <summary>One sequence definition in the table (U, W or a user-named V).</summary>
/// <remarks>Sequences only reference themselves (<c>V(n+1) = f(V(n))</c> or
/// <c>V(n+2) = f(V(n), V(n+1))</c>).</remarks>
[ReactorObfuscation(Exclude = true)]
public sealed partial class SequenceSlotViewModel : ObservableObject
{
    public SequenceSlotViewModel(string name, int hueIndex)
    {
        Name = name;
        HueIndex = hueIndex;
    }

    /// <summary>The tokens offered for insertion into this row's right-hand side.</summary>
    public ObservableCollection<RecursionTokenVm> Palette { get; } = new();

    // ── per-slot identity + options ─────────────────────────────────────

    public string Name { get; }
    public int HueIndex { get; }
    /// <summary>
    /// At most one of these flags is true. A HueIndex outside 1–3 leaves all three false.
    /// </summary>
    public bool HueA => HueIndex == 1;
    public bool HueB => HueIndex == 2;
    public bool HueC => HueIndex == 3;

    /// <summary>1 (default) or 2 (Fibonacci-style two-term).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOneTerm))]
    [NotifyPropertyChangedFor(nameof(IsTwoTerm))]
    [NotifyPropertyChangedFor(nameof(ShowSecondInitial))]
    [NotifyPropertyChangedFor(nameof(LhsPrefix))]
    private int _order = 1;
    public bool IsOneTerm => Order == 1;
    public bool IsTwoTerm => Order == 2;
    public bool ShowSecondInitial => Order == 2;

    /// <summary>The right-hand side of the recurrence as typed.</summary>
    [ObservableProperty] private string _rhs = string.Empty;

    /// <summary>The editable text of the first starting term.</summary>
    [ObservableProperty] private string _initial0 = "0";

    /// <summary>The editable text of the second starting term, shown only for the
    /// two-term option.</summary>
    [ObservableProperty] private string _initial1 = "1";

    [ObservableProperty] private bool _sigmaOn;

    /// <summary>The starting term's index — 0 by default.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Initial0Label))]
    [NotifyPropertyChangedFor(nameof(Initial1Label))]
    private int _startIndex;

    /// <summary>Inline validation/error text shown where this row could not be
    /// calculated. Empty means no error displayed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _error = string.Empty;
    /// <summary>
    /// An empty Error means no error is shown, so clearing the text hides the message.
    /// </summary>
    public bool HasError => Error.Length > 0;

    /// <summary>
    /// Every order other than 1 takes the two-term "(n+2)" form. SelectOrder only sets 1 or 2, so
    /// that means order 2.
    /// </summary>
    public string LhsPrefix => Order != 1 ? Name + "(n+2) =" : Name + "(n+1) =";

    public string Badge => Name;

    /// <summary>
    /// Only StartIndex changes raise notifications for this label. Name is fixed at construction.
    /// </summary>
    public string Initial0Label => $"{Name}({StartIndex}) =";

    /// <summary>
    /// The second starting term always sits one index after the first. With StartIndex 3 and name U
    /// this reads "U(4) =".
    /// </summary>
    public string Initial1Label => $"{Name}({StartIndex + 1}) =";

    public string SigmaLabel => "Σ" + Name;

    /// <summary>Appends the palette token's text to the right-hand side.</summary>
    [RelayCommand]
    private void InsertToken(RecursionTokenVm? token)
    {
        if (token is null) return;
        // The token text always goes on the end of the right-hand side, not at a cursor position.
        Rhs += token.Insert;
    }

    [RelayCommand]
    private void SelectOrder(string order)
    {
        // Any parameter other than "2", null included, selects order 1, so this command only ever
        // sets Order to 1 or 2.
        Order = order == "2" ? 2 : 1;
    }

    [RelayCommand]
    private void ToggleSigma()
    {
        SigmaOn = !SigmaOn;
    }
}
