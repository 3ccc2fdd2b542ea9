/*
 * Holds one solution point: a time T with its array Y.
 */
namespace Meldero.Engine.Leibniz.NumericalMethods;
internal readonly record struct OdeSolutionPoint(double T, double[] Y);
