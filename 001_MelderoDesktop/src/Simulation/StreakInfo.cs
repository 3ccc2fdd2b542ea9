/*
 * Reports the longest streak, the trial it is tied to, and whether this information is available.
 */
namespace Meldero.Desktop.Simulation;

public readonly record struct StreakInfo(int Longest, long AtTrial, bool Available);
