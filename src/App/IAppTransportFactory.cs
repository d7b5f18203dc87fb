/*
 * Declares factory methods that each create one network transport: direct-host server, loopback
 * server or client, or Steam server or client.
 */
using ButlersMansion.Network.Transport;

namespace ButlersMansion.App;

internal interface IAppTransportFactory
{
    INetTransport CreateDirectHostServerTransport();
    INetTransport CreateLoopbackServerTransport();
    INetTransport CreateLoopbackClientTransport();
    INetTransport CreateSteamServerTransport();
    INetTransport CreateSteamClientTransport();
}
