using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Meldero.Desktop.Input;

namespace Meldero.Desktop.ViewModels.School
{
    // Runtime model, rendered via data bindings in GraphPane3D.axaml; XAML loads
    // it reflectively, which ReactorObfuscator's per-type name renaming would break.
    [Build.ReactorObfuscation(Exclude = true)]
    /// <summary>
    /// One entry in the black 3D graph window, the surface twin of
    /// <see cref="Graph2DFunctionEntry"/>. Carries a user-authored z = f(x, y)
    /// expression that recompiles and replots on every change, and owns exactly
    /// one plottable surface mesh (at most). The owner replots on every change
    /// through the <paramref name="onChanged"/> callback.
    /// </summary>
    public sealed partial class Graph3DFunctionEntry : ObservableObject
    {
        private readonly Action<Graph3DFunctionEntry> _onChanged;

        public Graph3DFunctionEntry(int index, string expression, Action<Graph3DFunctionEntry> onChanged)
        {
            Index = index;
            // Every change handler invokes the callback without checking it, so null is rejected
            // up front.
            _onChanged = onChanged ?? throw new ArgumentNullException(nameof(onChanged));
            // A null expression is stored as empty, so the bound text is never null.
            _expression = expression ?? string.Empty;
            _isEnabled = true;
        }

        /// <summary>
        /// Stable 1-based input number; drives the label ("z1" etc.), so
        /// deleting an earlier entry never cascades renumbering.
        /// </summary>
        public int Index { get; }

        /// <summary>
        /// Colour slot of this entry, cycling through 1..4 with the input number.
        /// </summary>
        public int HueIndex => ((Index - 1) % 4) + 1;

        /// <summary>
        /// The name of this entry's surface ("z1" for entry 1).
        /// </summary>
        public string Label => $"z{Index}";

        /// <summary>The compiled surface, or null when empty or on a parse error.</summary>
        public CompiledSurface? Compiled { get; private set; }

        /// <summary>
        /// Entries that are disabled, empty or failed to parse are all excluded, and all three
        /// conditions must hold together.
        /// </summary>
        public bool IsPlottable => IsEnabled && Compiled != null && !HasError;

        /// <summary>
        /// Takes over the result of parsing the entry's current expression.
        /// Compile errors surface on the entry itself (not the shared status
        /// line), so several entries can be wrong for independent reasons.
        /// </summary>
        public void Recompile(SurfaceParse parse)
        {
            if (parse.IsEmpty)
            {
                Compiled = null;
                HasError = false;
                ErrorMessage = null;
            }
            else if (parse.Success)
            {
                Compiled = parse.Surface;
                HasError = false;
                ErrorMessage = null;
            }
            else
            {
                Compiled = null;
                HasError = true;
                ErrorMessage = parse.Error;
            }
            // Recompile can change Compiled and HasError without touching IsEnabled, and Compiled
            // raises no notification of its own. IsPlottable therefore has to be raised here by
            // hand.
            OnPropertyChanged(nameof(IsPlottable));
        }

        [ObservableProperty]
        private string _expression;

        /// <summary>
        /// Nothing is recompiled here. Compiled keeps its previous value until Recompile is given a
        /// new parse.
        /// </summary>
        partial void OnExpressionChanged(string value) => _onChanged(this);

        [ObservableProperty]
        private bool _isEnabled;

        partial void OnIsEnabledChanged(bool value)
        {
            // IsPlottable is raised before the owner is told, so bindings already hold the new
            // value when the callback runs.
            OnPropertyChanged(nameof(IsPlottable));
            _onChanged(this);
        }

        [ObservableProperty]
        private bool _isSelected;

        [ObservableProperty]
        private bool _hasError;

        [ObservableProperty]
        private string? _errorMessage;
    }
}
