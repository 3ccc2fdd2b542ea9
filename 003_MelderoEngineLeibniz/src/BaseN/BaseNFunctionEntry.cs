namespace Meldero.Engine.Leibniz.BaseN;

/// <summary>A registered base-N function: its descriptor and body.</summary>
internal sealed record BaseNFunctionEntry(FunctionDescriptor Descriptor, BaseNFunction Body);
