/*
 * Holds a function descriptor together with its DateBagTextFunction body.
 */
namespace Meldero.Engine.Leibniz.DateBagText;

/// <summary>
/// Entries with equal descriptor and body compare equal.
/// </summary>
internal sealed record DateBagTextFunctionEntry(FunctionDescriptor Descriptor, DateBagTextFunction Body);
