namespace Meldero.Desktop.ViewModels.School.ProbabilitySimulation;

/// <summary>Bars / convergence / dots — persists across runs, resets on a surface switch [§5.4].</summary>
public enum ProbGraphTab { Bars, Convergence, Dots }

/// <summary>Probability ↔ sampling [SPEC §3] — two calculators inside one surface.</summary>
public enum ProbSurfaceMode { Experiment, Sampling }
