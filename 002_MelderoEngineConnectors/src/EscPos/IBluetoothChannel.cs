/*
 * Bluetooth link contract: one-way send of bytes, and an exchange that returns reply bytes.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Meldero.Engine.Connectors.EscPos;

public interface IBluetoothChannel
{
    Task SendAsync ( byte[] data, CancellationToken ct );

    Task<byte[]> ExchangeAsync ( byte[] probeCommand, CancellationToken ct );
}
