/*
 * Starts a plain IP session in one of two ways: joining a remote address, or hosting a listen
 * server on a port and connecting the local client to it over 127.0.0.1. Both paths first advance
 * the flow version, leave any Steam lobby, put the default client transport back, and record the
 * target in the profile and connection state before starting transports. On a transport error they
 * undo the profile and metadata changes they made, mark the connection failed and return the
 * error.
 */
using System.Globalization;
using ButlersMansion.Network.Transport;

namespace ButlersMansion.App;

internal sealed class DirectConnectionFlow
{
    private readonly AppConnectionConfig _config;
    private readonly AppConnectionFlowVersion _flowVersion;
    private readonly AppConnectionState _connection;
    private readonly AppConnectionProfile _profile;
    private readonly AppClientTransportController _clientTransport;
    private readonly IAppTransportFactory _transportFactory;
    private readonly HostedServerController _hostedServer;
    private readonly ButlersMansion.Platform.Steam.ISteamLobbyService _steamLobbyService;

    public DirectConnectionFlow(
        AppConnectionConfig config,
        AppConnectionFlowVersion flowVersion,
        AppConnectionState connection,
        AppConnectionProfile profile,
        AppClientTransportController clientTransport,
        IAppTransportFactory transportFactory,
        HostedServerController hostedServer,
        ButlersMansion.Platform.Steam.ISteamLobbyService steamLobbyService)
    {
        _config = config;
        _flowVersion = flowVersion;
        _connection = connection;
        _profile = profile;
        _clientTransport = clientTransport;
        _transportFactory = transportFactory;
        _hostedServer = hostedServer;
        _steamLobbyService = steamLobbyService;
    }

    /// <summary>
    /// Read on each use, so after RestoreDefault it resolves to the default transport rather than
    /// whatever transport was attached before.
    /// </summary>
    private INetTransport Transport => _clientTransport.Current;

    public Godot.Error BeginJoin(
        string displayName,
        string address,
        int port,
        string lobbyPassword = "")
    {
        // The Steam flows check IsCurrent on their version after each await, so advancing here
        // makes a pending Steam flow that shares this version object back out.
        _flowVersion.Advance();
        _steamLobbyService.LeaveLobby();
        if (!_clientTransport.IsDefaultTransport)
        {
            _hostedServer.Clear();
            _clientTransport.RestoreDefault();
        }
        _connection.ClearLastError();
        _hostedServer.ClearMetadata();
        _profile.SetClientTarget(
            displayName,
            address,
            port,
            lobbyPassword);
        _connection.StartConnecting($"Connecting to {address}:{port}...");

        var error = Transport.StartClient(new IpConnectionTarget(address, port));
        // Only the client target is undone on failure; the error is also returned so the caller
        // can react to it.
        if (error != Godot.Error.Ok)
        {
            _profile.ClearClientTarget();
            _connection.Fail($"Connect failed: {error}");
        }

        return error;
    }

    public Godot.Error BeginDirectHost(
        string displayName,
        string lobbyName,
        int port,
        string lobbyPassword)
    {
        _flowVersion.Advance();
        _steamLobbyService.LeaveLobby();
        _hostedServer.Clear();
        if (!_clientTransport.IsDefaultTransport)
        {
            _clientTransport.RestoreDefault();
        }

        // Example: "  Ann " becomes "Ann", while a null or blank name becomes "Host".
        var localName = string.IsNullOrWhiteSpace(displayName)
            ? "Host"
            : displayName.Trim();
        var resolvedLobbyName = AppConnectionProfile.NormalizeMetadata(
            lobbyName,
            _config.ServerName);
        var normalizedLobbyPassword = AppConnectionProfile
            .NormalizeLobbyPassword(lobbyPassword);
        _connection.ClearLastError();
        _hostedServer.SetMetadata(
            resolvedLobbyName,
            _config.ServerDescription,
            "0.0.0.0",
            port);
        _profile.SetHostedClientTarget(
            localName,
            "127.0.0.1",
            port,
            normalizedLobbyPassword);
        _connection.StartHosting(
            $"Starting direct host on port {port.ToString(CultureInfo.InvariantCulture)}...");

        var serverTransport = _transportFactory.CreateDirectHostServerTransport();
        var listenError = serverTransport.StartServer(
            new IpListenTarget("0.0.0.0", port),
            _config.MaxPlayers);
        // No session exists yet at this point, so clearing passwords, metadata and the client
        // target is enough to undo the setup above.
        if (listenError != Godot.Error.Ok)
        {
            _profile.ClearLobbyPasswords();
            _hostedServer.ClearMetadata();
            _profile.ClearClientTarget();
            _connection.Fail($"Direct host failed: {listenError}");
            return listenError;
        }

        // The session must be running before the local client connects, since the client dials
        // this same port right after.
        _hostedServer.StartListenServerSession(serverTransport);

        var clientError = Transport.StartClient(new IpConnectionTarget(
            "127.0.0.1",
            port));
        if (clientError != Godot.Error.Ok)
        {
            _profile.ClearLobbyPasswords();
            // Clear, unlike ClearMetadata above, also tears down the session that was just
            // started.
            _hostedServer.Clear();
            _profile.ClearClientTarget();
            _connection.Fail($"Local direct connect failed: {clientError}");
            return clientError;
        }

        return Godot.Error.Ok;
    }
}
