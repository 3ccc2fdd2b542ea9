/*
 * Two immutable value-equality records, each pairing a label and decimal value with a weight or
 * count.
 */
namespace Meldero.Engine.Leibniz.Simulation;

public sealed record Category(string Label, decimal Value, decimal Weight);

public sealed record UrnItem(string Label, decimal Value, int Count);
