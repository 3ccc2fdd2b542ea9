/*
 * Lists the five statistics graph kinds, from scatter through normal probability.
 */
namespace Meldero.Desktop.ViewModels.School.Statistics;
public enum StatGraphType { Scatter, XyLine, Box, Histogram, NormalProbability }
