/*
 * Bundles the row count, P, observed and binomial bin values, and ball positions for display.
 */
namespace Meldero.Desktop.Simulation;

using Meldero.Desktop.Controls.Probability;

public sealed record GaltonDisplay(
	int Rows,
	double P,
	IReadOnlyList<double> ObservedBins,
	IReadOnlyList<double> BinomialBins,
	IReadOnlyList<BallPosition> Balls);
