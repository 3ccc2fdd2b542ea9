using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Meldero.Desktop.Input;
using Meldero.Desktop.Localisation;
using Meldero.Engine.Leibniz.Cas.Ir;
using Meldero.Engine.Leibniz.Cas.Operations;
using Meldero.Engine.Leibniz.Numeric;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Meldero.Desktop.ViewModels.Engineer
{
    /// <summary>
    /// One notebook cell: what it does, its input text, its evaluated state, and the small
    /// parameter chips beneath it.
    /// </summary>
    [Build.ReactorObfuscation(Exclude = true)]
    public sealed partial class CasCellViewModel : ObservableObject
    {
        /// <summary>
        /// Each flash has its own token source, so a copy flash never cancels a re-run flash, and
        /// the reverse.
        /// </summary>
        private CancellationTokenSource _reranFlash;
        private CancellationTokenSource _copiedFlash;
        private CancellationTokenSource _valueCopiedFlash;

        public CasCellViewModel(CasOperation operation, string inputText,
                                CasCellParameters parameters)
        {
            _operation = operation;
            _inputText = inputText ?? string.Empty;
            Parameters = parameters ?? CasCellParameters.Default;
            // The constructor writes the backing field, which raises no OnOperationChanged, so the
            // tag is set here directly.
            OperationTag = CasPaletteCatalog.CellTag(operation);
            // At construction InvalidParameterKey is null and ResolvedVariable is "x", so no chip
            // is flagged.
            RebuildParameterChips();
        }

        // The gutter badge tracks the active operation.
        [ObservableProperty] private CasOperation _operation;
        [ObservableProperty] private string _operationTag;
        [ObservableProperty] private string _inputText;
        [ObservableProperty] private int _cellNumber;

        /// <summary>
        /// The cell's input rendered as the school-echo template.
        /// </summary>
        [ObservableProperty] private IReadOnlyList<SchoolEchoNode> _inputNodes
            = System.Array.Empty<SchoolEchoNode>();

        /// <summary>
        /// The cell's result side, rendered as the school-echo template.
        /// </summary>
        [ObservableProperty] private IReadOnlyList<SchoolEchoNode> _outputNodes
            = System.Array.Empty<SchoolEchoNode>();

        /// <summary>
        /// The cell's edit-mode mirror of <see cref="InputNodes"/>, kept as a
        /// separate bound collection.
        /// </summary>
        [ObservableProperty] private IReadOnlyList<SchoolEchoNode> _editNodes
            = System.Array.Empty<SchoolEchoNode>();

        /// <summary>
        /// The cell's result rendered as a LaTeX string. Set from
        /// <see cref="CasCellResult.Latex"/> when the cell evaluates; empty
        /// when the cell holds no result.
        /// </summary>
        [ObservableProperty] private string _latex = string.Empty;

        [ObservableProperty] private bool _hasResult;

        /// <summary>
        /// The full-precision decimal reading of the result, kept separate
        /// from the exact readout. Empty for a value with no rational
        /// reading (a surd, a constant) or for an integer. The significant-digit
        /// setting drives it; <see cref="ApplyResult"/> refreshes it on every
        /// evaluation.
        /// </summary>
        [ObservableProperty] private string _decimalReading = string.Empty;
        public bool HasDecimalReading => DecimalReading.Length > 0;

        [ObservableProperty] private string _errorMessage = string.Empty;
        public bool HasError => !HasResult && !string.IsNullOrEmpty(ErrorMessage);

        /// <summary>
        /// Marks the notebook's active cell. Drives the header tag.
        /// </summary>
        [ObservableProperty] private bool _isActive;
        [ObservableProperty] private bool _isEditing;
        /// <summary>
        /// Depends on both IsActive and IsEditing, so both change hooks raise it.
        /// </summary>
        public bool ShowActiveTag => IsActive && !IsEditing;
        public bool ShowEditingTag => IsEditing;

        /// <summary>
        /// Flashes after a re-run. Set by <see cref="FlashReran"/> and cleared
        /// again after a short delay.
        /// </summary>
        [ObservableProperty] private bool _isJustReran;

        /// <summary>
        /// Flashes after the result's LaTeX source is copied.
        /// </summary>
        [ObservableProperty] private bool _isLatexCopied;

        /// <summary>
        /// Flashes after the result's exact text value is copied.
        /// </summary>
        [ObservableProperty] private bool _isValueCopied;

        /// <summary>The small parameter chips beneath the cell.</summary>
        public ObservableCollection<CasParameterChipViewModel> ParameterChips { get; }
            = new ObservableCollection<CasParameterChipViewModel>();

        public CasCellParameters Parameters { get; private set; }

        /// <summary>
        /// The key of the parameter the engine rejected on a failed
        /// evaluation; null otherwise.
        /// </summary>
        public string InvalidParameterKey { get; private set; }

        /// <summary>The evaluated result; null unless <see cref="HasResult"/>.</summary>
        public CasExpression ResultExpression { get; private set; }

        /// <summary>
        /// The result's roots when the evaluation produced any; null otherwise.
        /// </summary>
        public IReadOnlyList<CasExpression> Roots { get; private set; }

        /// <summary>
        /// The free variables of the input expression.
        /// </summary>
        public IReadOnlyList<string> FreeVariables { get; private set; }
            = System.Array.Empty<string>();

        /// <summary>
        /// The variable resolved for the cell; the chips show it when no
        /// variable is set explicitly in <see cref="CasCellParameters.Variable"/>.
        /// </summary>
        public string ResolvedVariable { get; private set; } = "x";

        /// <summary>
        /// The result's copyable literal: the decimal reading without the "≈"
        /// prefix, otherwise the exact rational as text. Empty when no value
        /// can be copied.
        /// </summary>
        [ObservableProperty] private string _copyableValue = string.Empty;
        public bool HasCopyableValue => CopyableValue.Length > 0;

        /// <summary>
        /// Applies one evaluation result — the echo nodes and LaTeX on success,
        /// the message on failure. A parameter the engine rejected marks its
        /// chip for amendment.
        /// </summary>
        public void ApplyResult(CasCellResult result, string resolvedVariable,
                                IReadOnlyList<string> freeVariables, int significantDigits = 64)
        {
            // A null result throws before any state is touched.
            System.ArgumentNullException.ThrowIfNull(result);

            FreeVariables = freeVariables ?? System.Array.Empty<string>();
            ResolvedVariable = resolvedVariable;
            InvalidParameterKey = result.Success ? null : result.InvalidParameter;

            if (result.Success)
            {
                OutputNodes = result.Nodes;
                Latex = result.Latex;
                HasResult = true;
                ErrorMessage = string.Empty;
                ResultExpression = result.Result;
                Roots = result.Roots;
                DecimalReading = BuildDecimalReading(result.Result, result.Roots, significantDigits);
                // This must run after DecimalReading is assigned, because the copyable value is
                // built from that reading.
                CopyableValue = BuildCopyableValue(result.Result, result.Roots, DecimalReading);
            }
            else
            {
                OutputNodes = System.Array.Empty<SchoolEchoNode>();
                Latex = string.Empty;
                HasResult = false;
                // This fallback is used when the engine supplies no message.
                ErrorMessage = result.ErrorMessage ?? StringTranslate.Tr("Could not evaluate.");
                ResultExpression = null;
                Roots = null;
                DecimalReading = string.Empty;
                CopyableValue = string.Empty;
            }
            // HasError is derived from HasResult and ErrorMessage, and neither of them raises it,
            // so it has to be raised here.
            OnPropertyChanged(nameof(HasError));
            // Chips are rebuilt last because they read ResolvedVariable and InvalidParameterKey,
            // which are set above.
            RebuildParameterChips();
        }

        /// <summary>
        /// Clears the result and shows the given message as the cell's error,
        /// dropping the free variables and any invalid-parameter mark.
        /// </summary>
        public void ApplyScopeError(string message)
        {
            // ResolvedVariable is kept, so the chips go on showing the last resolved variable.
            FreeVariables = System.Array.Empty<string>();
            InvalidParameterKey = null;
            OutputNodes = System.Array.Empty<SchoolEchoNode>();
            Latex = string.Empty;
            HasResult = false;
            // A null or empty message leaves HasError false, so no error shows.
            ErrorMessage = message;
            ResultExpression = null;
            Roots = null;
            DecimalReading = string.Empty;
            CopyableValue = string.Empty;
            OnPropertyChanged(nameof(HasError));
            RebuildParameterChips();
        }

        /// <summary>
        /// The decimal reading: empty unless the result — or every one of a
        /// solve's roots — is a rational, and not all of them integers; never a
        /// decimal for a surd like <c>√2</c> or a constant like π. Rendered at
        /// the significant-digit setting (<paramref name="significantDigits"/>).
        /// </summary>
        private static string BuildDecimalReading(CasExpression result,
                                                  IReadOnlyList<CasExpression> roots,
                                                  int significantDigits)
        {
            // A non-empty roots list takes precedence and the result is ignored. An empty list
            // falls through to the result.
            if (roots is { Count: > 0 })
            {
                // One non-rational root blanks the whole reading. For example, roots 1/2 and √2
                // give an empty string.
                if (!roots.All(r => r is CasRational)) return string.Empty;
                var values = roots.Cast<CasRational>().ToList();
                // All-integer roots, such as 2 and 3, give no reading because the exact readout
                // already shows them. Mixed roots list every root.
                if (values.All(r => r.Value.Denominator.IsOne)) return string.Empty;
                // "≈" prefix is a UI affordance; it is stripped from the copied
                // value (see BuildCopyableValue).
                return "≈ " + string.Join(", ",
                    values.Select(r => FormatRational(r, significantDigits)));
            }
            // An integer result gives an empty reading.
            if (result is CasRational q && !q.Value.Denominator.IsOne)
                return "≈ " + FormatRational(q, significantDigits);
            return string.Empty;
        }

        /// <summary>
        /// What the Copy value button carries: the displayed decimal reading
        /// when there is one, otherwise the exact rational as text for a
        /// rational / integer result; empty for a surd or a constant.
        /// </summary>
        private static string BuildCopyableValue(CasExpression result,
                                                 IReadOnlyList<CasExpression> roots,
                                                 string decimalReading)
        {
            // The reading is "≈ " followed by ", "-joined values, so stripping the prefix leaves
            // "a, b".
            if (decimalReading.Length > 0)
                return decimalReading.Replace("≈ ", string.Empty);
            if (roots is { Count: > 0 })
            {
                // If any root is not rational, nothing is copied, and the result is not used as a
                // fallback.
                if (!roots.All(r => r is CasRational)) return string.Empty;
                // To get here, every root must be an integer, because a rational set with any
                // fraction would have produced a decimal reading.
                return string.Join(", ", roots.Cast<CasRational>().Select(ExactText));
            }
            // A rational result reaching this line is an integer, so -3 copies as "−3".
            return result is CasRational q ? ExactText(q) : string.Empty;
        }

        /// <summary>
        /// A plain-text exact rendering of a rational (numerator, then a
        /// "/denominator" tail when divided) — not LaTeX, with U+2212 MINUS
        /// SIGN in place of the ASCII hyphen.
        /// </summary>
        private static string ExactText(CasRational value)
        {
            var q = value.Value;
            // For numerator -3 and denominator 4, this builds "-3/4", which then becomes "−3/4".
            string text = q.Denominator.IsOne
                ? q.Numerator.ToString()
                : q.Numerator.ToString() + "/" + q.Denominator.ToString();
            return text.Replace('-', '−');
        }

        /// <summary>
        /// The digit count is clamped, so an out-of-range setting never reaches the expansion.
        /// </summary>
        private static string FormatRational(CasRational value, int significantDigits) =>
            RationalDecimalExpansion.ToDecimalString(
                value.Value,
                Desktop.Settings.PrecisionSettings.Clamp(significantDigits))
            .Replace('-', '−');

        /// <summary>
        /// Replaces the cell's parameters (the default when null) and rebuilds the chips.
        /// </summary>
        public void SetParameters(CasCellParameters parameters)
        {
            Parameters = parameters ?? CasCellParameters.Default;
            RebuildParameterChips();
        }

        public void FlashReran()
        {
            // Cancelling the previous flash stops its pending delay from clearing the flag partway
            // through this newer flash's window.
            _reranFlash?.Cancel();
            var flash = new CancellationTokenSource();
            _reranFlash = flash;
            IsJustReran = true;
            // This is not awaited. ClearAfterAsync absorbs the cancellation that a newer flash
            // causes.
            ClearAfterAsync(flash.Token, 2200, () => IsJustReran = false);
        }

        public void FlashLatexCopied()
        {
            _copiedFlash?.Cancel();
            var flash = new CancellationTokenSource();
            _copiedFlash = flash;
            IsLatexCopied = true;
            ClearAfterAsync(flash.Token, 1600, () => IsLatexCopied = false);
        }

        public void FlashValueCopied()
        {
            _valueCopiedFlash?.Cancel();
            var flash = new CancellationTokenSource();
            _valueCopiedFlash = flash;
            IsValueCopied = true;
            ClearAfterAsync(flash.Token, 1600, () => IsValueCopied = false);
        }

        private static async Task ClearAfterAsync(CancellationToken ct, int milliseconds, Action clear)
        {
            try
            {
                // ConfigureAwait(true) resumes on the calling context, so when a flash starts on
                // the UI thread, clear() changes the bound flag there too.
                await Task.Delay(milliseconds, ct).ConfigureAwait(true);
                clear();
            }
            catch (TaskCanceledException)
            {
                // A newer flash took over.
            }
        }

        /// <summary>
        /// Rebuilds the chips from the current parameters.
        /// </summary>
        private void RebuildParameterChips()
        {
            // Chips are recreated from scratch on every rebuild, and the collection raises a
            // reset.
            ParameterChips.Clear();
            var p = Parameters;
            string caption;
            bool isSet;
            // Operations not listed here get no chips.
            switch (Operation)
            {
                case CasOperation.Differentiate:
                    // Shows the explicit variable, or else the resolved one. It only counts as set
                    // when it is explicit.
                    Chip("wrt", CasParameterKind.Variable,
                        p.Variable ?? ResolvedVariable, p.Variable is not null,
                        caption: StringTranslate.Tr("wrt"));
                    // An order of 1 counts as the default.
                    Chip("order", CasParameterKind.Order,
                        p.DerivativeOrder.ToString(), p.DerivativeOrder != 1,
                        caption: StringTranslate.Tr("order"));
                    break;

                case CasOperation.Integrate:
                    Chip("wrt", CasParameterKind.Variable,
                        p.Variable ?? ResolvedVariable, p.Variable is not null,
                        caption: StringTranslate.Tr("wrt"));
                    // This local is the chip's display text, and the named caption is its label.
                    // With only one bound set, it reads like "0 → ".
                    caption = !string.IsNullOrWhiteSpace(p.LowerBound) || !string.IsNullOrWhiteSpace(p.UpperBound)
                        ? p.LowerBound + " → " + p.UpperBound
                        : StringTranslate.Tr("none");
                    isSet = !string.IsNullOrWhiteSpace(p.LowerBound) || !string.IsNullOrWhiteSpace(p.UpperBound);
                    Chip("bounds", CasParameterKind.Bounds,
                        caption, isSet,
                        caption: StringTranslate.Tr("bounds"));
                    break;

                case CasOperation.Limit:
                {
                    Chip("var", CasParameterKind.Variable,
                        p.Variable ?? ResolvedVariable, p.Variable is not null,
                        caption: StringTranslate.Tr("var"));
                    bool hasTarget = !string.IsNullOrWhiteSpace(p.LimitTarget);
                    // This chip has no caption, so its label is "→", which maps to "target" for
                    // the invalid check. "▢" fills in for an empty target, and a target of "0"
                    // counts as unset.
                    Chip("→", CasParameterKind.LimitTarget,
                        hasTarget ? p.LimitTarget : "▢", hasTarget && p.LimitTarget != "0");
                    // Any direction other than Right or Left reads as "both".
                    string directionWord = p.LimitDirection switch
                    {
                        CasLimit.Direction.FromRight => StringTranslate.Tr("right"),
                        CasLimit.Direction.FromLeft  => StringTranslate.Tr("left"),
                        _                        => StringTranslate.Tr("both"),
                    };
                    Chip("from", CasParameterKind.Direction,
                        directionWord, p.LimitDirection != CasLimit.Direction.Both,
                        caption: StringTranslate.Tr("from"));
                    break;
                }

                case CasOperation.Series:
                    // A centre of "0" and an order of 5 count as the defaults.
                    Chip("centre", CasParameterKind.Centre,
                        p.SeriesCentre, p.SeriesCentre != "0",
                        caption: StringTranslate.Tr("centre"));
                    Chip("order", CasParameterKind.Order,
                        p.SeriesOrder.ToString(), p.SeriesOrder != 5,
                        caption: StringTranslate.Tr("order"));
                    break;

                case CasOperation.Solve:
                    // A value of "0" counts as the default.
                    Chip("against", CasParameterKind.Against,
                        "= " + p.SolveAgainst, p.SolveAgainst != "0",
                        caption: StringTranslate.Tr("against"));
                    break;
            }
        }

        /// <summary>
        /// This runs only when Operation is changed through its property, not from the constructor.
        /// </summary>
        partial void OnOperationChanged(CasOperation value)
        {
            OperationTag = CasPaletteCatalog.CellTag(value);
            RebuildParameterChips();
        }

        partial void OnDecimalReadingChanged(string value) =>
            OnPropertyChanged(nameof(HasDecimalReading));

        partial void OnIsActiveChanged(bool value) =>
            OnPropertyChanged(nameof(ShowActiveTag));

        partial void OnIsEditingChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowActiveTag));
            OnPropertyChanged(nameof(ShowEditingTag));
        }

        partial void OnCopyableValueChanged(string value) =>
            OnPropertyChanged(nameof(HasCopyableValue));

        /// <summary>
        /// Without a caption, the key is used as the label. The invalid flag compares the mapped
        /// key ordinally with the engine's rejected key.
        /// </summary>
        private void Chip(string key, CasParameterKind kind, string display, bool isSet,
                          string caption = null) =>
            ParameterChips.Add(new CasParameterChipViewModel(
                this, caption ?? key, kind, display, isSet,
                string.Equals(InvalidParameterKey, MapParameterKey(key), StringComparison.Ordinal)));

        /// <summary>
        /// Only "→" is renamed, to "target". Every other key passes through as it is.
        /// </summary>
        internal static string MapParameterKey(string key) => key == "→" ? "target" : key;
    }
}
