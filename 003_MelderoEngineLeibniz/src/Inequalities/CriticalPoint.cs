using Meldero.Engine.Leibniz.Equations;

namespace Meldero.Engine.Leibniz.Inequalities;

/// <summary>A root or pole on the sign chart; Probe is its decimal position used for ordering.</summary>
public sealed record CriticalPoint(
    SolvedNumber Value,
    decimal Probe,
    CriticalPointKind Kind,
    int Multiplicity,
    bool ChangesSign);

/// <summary>One gap of the sign chart; a null bound is unbounded on that side.</summary>
public sealed record SignChartInterval(
    decimal? Lo,
    decimal? Hi,
    decimal Probe,
    int Sign,
    bool Satisfies);
