using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Display;

namespace Meldero.Desktop.Input;

/// <summary>The calculator's composition state, as the display projects it.</summary>
public sealed record CalcInputState(
    IReadOnlyList<EchoToken> EchoTokens,
    DisplayNumber DisplayValue,
    string ErrorText,
    int ItemCount,
    DisplayNumber GrandTotal,
    bool GrandTotalActive,
    AngleMode AngleMode,
    DisplayNumberMode NumberMode,
    int FixDigits,
    bool MemoryActive = false)
{
    public bool HasError => ErrorText.Length > 0;
}

/// <summary>Carries the state after a change of <see cref="ICalculatorInput"/>.</summary>
public sealed class CalcInputChanged(CalcInputState state) : EventArgs
{
    public CalcInputState State { get; } = state;
}

/// <summary>One coloured piece of the input echo.</summary>
public sealed record EchoToken(string Text, EchoTokenKind Kind);

/// <summary>A number as the display shows it: its styled runs, their joined text and its sign.</summary>
public sealed record DisplayNumber(IReadOnlyList<FormattedRun> Runs, string Text, bool IsNegative);
