/*
 * Sealed exception that carries a message and, optionally, the inner exception that caused it.
 */
using System;

namespace Meldero.Engine.Leibniz.Cas.Bridge;

public sealed class CasBridgeException : Exception
{
    public CasBridgeException(string message) : base(message) { }
    public CasBridgeException(string message, Exception innerException) : base(message, innerException) { }
}
