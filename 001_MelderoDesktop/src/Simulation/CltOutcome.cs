/*
 * Carries the result of a sampling run: a success flag or an error, the statistic, sizes, optional
 * values, mean and standard error.
 */
namespace Meldero.Desktop.Simulation;

using Meldero.Engine.Leibniz.Simulation;

public sealed record CltOutcome(
	bool Success,
	string? Error,
	SampleStatistic Statistic,
	int SampleSize,
	int Replications,
	IReadOnlyList<double>? Values,
	double Mean,
	double StandardError);
