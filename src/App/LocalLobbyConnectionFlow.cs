/*
 * Starts a lobby that runs entirely in process: a server and a client loopback transport meet on
 * one LoopbackNetwork at an endpoint named from the instance id, and the hosted server controller
 * runs the session and pumps that network. Any earlier hosted server is cleared first. Each
 * failure undoes the metadata, client target and attached transport that were set up before it.
 */
using ButlersMansion.Network.Transport;

namespace ButlersMansion.App;

internal sealed class LocalLobbyConnectionFlow
{
    private readonly AppConnectionConfig _config;
    private readonly AppConnectionState _connection;
    private readonly AppConnectionProfile _profile;
    private readonly AppClientTransportController _clientTransport;
    private readonly IAppTransportFactory _transportFactory;
    private readonly HostedServerController _hostedServer;
    private readonly Func<ulong> _instanceIdProvider;

    public LocalLobbyConnectionFlow(
        AppConnectionConfig config,
        AppConnectionState connection,
        AppConnectionProfile profile,
        AppClientTransportController clientTransport,
        IAppTransportFactory transportFactory,
        HostedServerController hostedServer,
        Func<ulong> instanceIdProvider)
    {
        _config = config;
        _connection = connection;
        _profile = profile;
        _clientTransport = clientTransport;
        _transportFactory = transportFactory;
        _hostedServer = hostedServer;
        _instanceIdProvider = instanceIdProvider;
    }

    public Godot.Error BeginLocalLobby(string displayName)
    {
        _hostedServer.Clear();
        _connection.ClearLastError();
        // Port 0 is stored as 0, so the hosted server's active port falls back to its default.
        _hostedServer.SetMetadata(
            _config.ServerName,
            _config.ServerDescription,
            "loopback",
            0);
        _profile.SetClientTarget(
            string.IsNullOrWhiteSpace(displayName) ? "Host" : displayName,
            "loopback",
            0,
            string.Empty);
        _connection.StartHosting("Starting local lobby...");

        var network = new LoopbackNetwork();
        // Example: an instance id of 7 gives the endpoint "listen-host-7"; the server and the
        // client must use the same string.
        var endpoint = $"listen-host-{_instanceIdProvider()}";
        var serverTransport = _transportFactory.CreateLoopbackServerTransport();
        var listenError = serverTransport.StartServer(
            new LoopbackListenTarget(network, endpoint),
            _config.MaxPlayers);
        if (listenError != Godot.Error.Ok)
        {
            _hostedServer.ClearMetadata();
            _profile.ClearClientTarget();
            _connection.Fail($"Local server failed: {listenError}");
            return listenError;
        }

        // The network is registered before the session starts so PumpLoopback can drive it from
        // then on.
        _hostedServer.SetLoopbackNetwork(network);
        _hostedServer.StartListenServerSession(serverTransport);

        var clientTransport = _transportFactory.CreateLoopbackClientTransport();
        // Attached before StartClient so the loopback transport is already the controller's
        // current one while it connects.
        _clientTransport.Attach(clientTransport);
        var clientError = clientTransport.StartClient(new LoopbackConnectionTarget(network, endpoint));
        if (clientError != Godot.Error.Ok)
        {
            // Clear also drops the loopback network registered above.
            _hostedServer.Clear();
            _clientTransport.RestoreDefault();
            _profile.ClearClientTarget();
            _connection.Fail($"Local connect failed: {clientError}");
            return clientError;
        }

        return Godot.Error.Ok;
    }
}
