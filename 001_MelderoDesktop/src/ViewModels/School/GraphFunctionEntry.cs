using System;
using Meldero.Desktop.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Meldero.Desktop.ViewModels.School;

/// <summary>Mutable list row for the compound-graph UI: one y = f(x) function. A toggled-off row keeps its text.</summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class GraphFunctionEntry : ObservableObject
{
    private readonly Action<GraphFunctionEntry> _onChanged;

    /// <summary>Initialises an entry for row <paramref name="index"/> (1-based label), with its starting expression and a callback fired on real changes.</summary>
    public GraphFunctionEntry(int index, string expression, Action<GraphFunctionEntry> onChanged)
    {
        Index = index;
        // The callback is required. A null expression becomes empty instead.
        _onChanged = onChanged ?? throw new ArgumentNullException(nameof(onChanged));
        // Backing fields are set directly so construction raises no change notifications and does
        // not call _onChanged.
        _expression = expression ?? string.Empty;
        _isEnabled = true;
    }

    /// <summary>1-based row index within the session.</summary>
    public int Index { get; }

    /// <summary>Row label: "y1", "y2", ….</summary>
    public string Label => $"y{Index}";

    [ObservableProperty]
    private string _expression;

    [ObservableProperty]
    private bool _isEnabled;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>Compiled evaluable for the renderer; null while the expression is empty/erroring.</summary>
    public CompiledFunction? Compiled { get; private set; }

    /// <summary>True when this entry should appear in the next plot (on, non-empty, parses cleanly).</summary>
    public bool IsPlottable => IsEnabled && Compiled is not null && !HasError;

    /// <summary>Updates the compiled function and error state from a parse result.</summary>
    public void Recompile(GraphFunctionParse parse)
    {
        // Empty is checked first, so clearing the text also clears any earlier error instead of
        // reporting one.
        if (parse.IsEmpty)
        {
            Compiled = null;
            HasError = false;
            ErrorMessage = null;
        }
        else if (parse.Success)
        {
            Compiled = parse.Function;
            HasError = false;
            ErrorMessage = null;
        }
        else
        {
            Compiled = null;
            HasError = true;
            ErrorMessage = parse.Error;
        }
        // IsPlottable is computed, so it must be raised by hand after Compiled and HasError
        // change.
        OnPropertyChanged(nameof(IsPlottable));
    }

    /// <summary>
    /// This only notifies the owner. Compiled stays as it was until Recompile is called with a new
    /// parse.
    /// </summary>
    partial void OnExpressionChanged(string value) => _onChanged(this);

    partial void OnIsEnabledChanged(bool value)
    {
        // Enabling does not touch Compiled, so a toggled-off row becomes plottable again as soon
        // as it is switched on.
        OnPropertyChanged(nameof(IsPlottable));
        _onChanged(this);
    }
}
