namespace Meldero.Desktop.Input;

/// <summary>The colour classes of the coloured input echo.</summary>
public enum EchoTokenKind { Number, Operator, Paren, Function }
