/*
 * Pairs a FunctionDescriptor with its NumericFunction body in one record with init-only
 * properties.
 */
namespace Meldero.Engine.Leibniz.Numeric;

public sealed record NumericFunctionEntry(
    FunctionDescriptor Descriptor,
    NumericFunction Body);
