/*
 * Probability simulation experiment kinds, and how an experiment's event is specified.
 */
namespace Meldero.Desktop.Simulation;

public enum ExperimentKind { Coin, Die, CustomDie, Spinner, Bag, Cards, Rand, Galton, Custom }

public enum ProbEventMode { None, Native, Predicate }
