/*
 * ESC/POS transport contract: write raw bytes, and probe the printer for its capabilities.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Meldero.Engine.Connectors.EscPos;

public interface IEscPosTransport
{
    Task WriteAsync ( byte[] data, CancellationToken ct );

    Task<PrinterCapabilities> ProbeAsync ( CancellationToken ct );
}
