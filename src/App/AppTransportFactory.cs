/*
 * Returns a new transport on every call: a named NetTransport for direct hosting, and separate
 * loopback or Steam instances for the server and client sides.
 */
using ButlersMansion.Network.Transport;

namespace ButlersMansion.App;

internal sealed class AppTransportFactory : IAppTransportFactory
{
    public INetTransport CreateDirectHostServerTransport()
    {
        return new NetTransport
        {
            Name = "DirectHostTransport",
            ExposeAsInstance = false
        };
    }

    public INetTransport CreateLoopbackServerTransport()
    {
        return new LoopbackNetTransport();
    }

    public INetTransport CreateLoopbackClientTransport()
    {
        return new LoopbackNetTransport();
    }

    public INetTransport CreateSteamServerTransport()
    {
        return new SteamNetTransport();
    }

    public INetTransport CreateSteamClientTransport()
    {
        return new SteamNetTransport();
    }
}
