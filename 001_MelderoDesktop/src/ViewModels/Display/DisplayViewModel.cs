using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using Meldero.Desktop.Input;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Display;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Meldero.Desktop.ViewModels.Display;

// Projects the calc core CalcInputState into the display pane. Static scientific
// layout -- no layout switching.
[Meldero.Build.ReactorObfuscation(Exclude = true)]
public partial class DisplayViewModel : ObservableObject, IDisposable
{
    private readonly ICalculatorInput _input;
    private bool _disposed;

    [ObservableProperty] private bool _hasEcho;
    [ObservableProperty] private IReadOnlyList<EchoToken> _echoRuns = Array.Empty<EchoToken>();
    [ObservableProperty] private IReadOnlyList<FormattedRun> _resultRuns = Array.Empty<FormattedRun>();
    [ObservableProperty] private string _errorText;
    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private IReadOnlyList<FormattedRun> _grandTotalRuns = Array.Empty<FormattedRun>();
    [ObservableProperty] private string _itemCountText = "0";
    [ObservableProperty] private bool _subRowVisible;

    public ObservableCollection<AnnunciatorItem> Annunciators { get; } =
        new ObservableCollection<AnnunciatorItem>();

    // Headline cap: up to 10 characters are shown; beyond that the text is
    // split and a "..." marker is appended.
    protected const int HeadlineCap = 10;

    public DisplayViewModel(ICalculatorInput input)
    {
        _input = input ?? throw new ArgumentNullException(nameof(input));
        // The input holds a reference to this view model through this handler until Dispose
        // removes it.
        _input.Changed += OnInputChanged;
        // Project once up front so the pane shows the current state before the first Changed event
        // arrives.
        Project(_input.State);
    }

    // Test seam: expose the bound core so tests can drive input and observe.
    public ICalculatorInput Input => _input;

    private void Project(CalcInputState state)
    {
        BuildAnnunciators(state);

        EchoRuns = state.EchoTokens;
        // An empty token list hides the echo.
        HasEcho = state.EchoTokens.Count > 0;

        ResultRuns = state.DisplayValue.Runs;
        ErrorText = state.ErrorText;
        HasError = state.HasError;

        GrandTotalRuns = state.GrandTotal.Runs;
        // The item count follows the current culture, while the FIX digit count is always
        // formatted invariantly.
        ItemCountText = state.ItemCount.ToString(CultureInfo.CurrentCulture);
        // The sub-row is tied to the same flag as the GT annunciator.
        SubRowVisible = state.GrandTotalActive;
    }

    // Annunciators are rebuilt in a FIXED left-to-right ORDER:
    // [DEG/RAD/GRAD] [M] [GT] [mode].
    //
    // Each item keeps its label when off and only its active flag changes, so
    // the single horizontal line does not reflow between the two.
    //
    // Virtual seam: a headless test can override this and check the row
    // without Avalonia rendering.
    protected virtual void BuildAnnunciators(CalcInputState state)
    {
        // The row is rebuilt from scratch on every projection, so the four items always land in
        // the same positions, whatever the previous contents were.
        Annunciators.Clear();

        // Fixed, always-present angle-mode annunciator: DEG, RAD, or GRAD.
        // It is not a toggle, so it keeps its leftmost position.
        Annunciators.Add(new AnnunciatorItem(AngleModeLabel(state.AngleMode), Active: false));

        // The toggle annunciators M and GT follow, then the number-mode label.
        Annunciators.Add(new AnnunciatorItem("M", state.MemoryActive));
        Annunciators.Add(new AnnunciatorItem("GT", state.GrandTotalActive));
        Annunciators.Add(new AnnunciatorItem(NumberModeLabel(state), false));
    }

    /// <summary>
    /// Any value outside the three known modes is labelled "DEG".
    /// </summary>
    protected static string AngleModeLabel(AngleMode mode) => mode switch
    {
        AngleMode.Degrees => "DEG",
        AngleMode.Radians => "RAD",
        AngleMode.Grads => "GRAD",
        _ => "DEG"
    };

    // The number-mode annunciator: NORM (normalized) or FIX n (fixed decimals).
    // NORM is shown with FIX off; FIX shows its digit count.
    protected static string NumberModeLabel(CalcInputState state) =>
        state.NumberMode == DisplayNumberMode.Fix
            ? "FIX " + state.FixDigits.ToString(CultureInfo.InvariantCulture)
            : "NORM";

    // Splits a headline over the cap into the first HeadlineCap characters plus a
    // "..." marker. At/under the cap the whole text is returned with an empty
    // marker.
    protected static (string Head, string Marker) SplitHeadline(string text)
    {
        // A 13-character text gives its first 10 characters plus "..."; a 10-character text comes
        // back whole with an empty marker.
        if (text.Length <= HeadlineCap)
        {
            return (text, string.Empty);
        }
        return (text.Substring(0, HeadlineCap), "...");
    }

    private void OnInputChanged(object sender, CalcInputChanged e)
    {
        Project(e.State);
    }

    public virtual void Dispose()
    {
        // Repeat calls return here, so the handler is detached only once.
        if (_disposed) return;
        _disposed = true;
        _input.Changed -= OnInputChanged;
        GC.SuppressFinalize(this);
    }
}

// One annunciator badge: its label and active/off state. Records give value
// equality.
[Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed record AnnunciatorItem(string Label, bool Active);
