/*
 * Coordinates the app's connection lifecycle across direct, local-lobby and Steam lobby flows. The
 * Begin methods hand work to one of three flow objects, and transport connect and disconnect
 * events move the state through handshaking to connected, idle or failed. A shared flow version
 * counter is advanced by PrepareForNewConnectionFlow, timeout, cancel and leave, and is handed to
 * the direct and Steam flows. Each teardown path resets the connection state, profile, session,
 * hosted server and Steam lobby together, and the view and toast callbacks run only after the
 * state has changed.
 */
using System;
using System.Threading.Tasks;
using ButlersMansion.Core.Logging;
using ButlersMansion.Network.Transport;
using ButlersMansion.Platform.Steam;
using ButlersMansion.Sessions;
using Godot;

namespace ButlersMansion.App;

internal sealed class AppConnectionCoordinator : IDisposable
{
    private readonly AppConnectionState _connection;
    private readonly AppConnectionProfile _profile;
    private readonly AppClientTransportController _clientTransport;
    private readonly AppSessionController _sessions;
    private readonly HostedServerController _hostedServer;
    private readonly ISteamLobbyService _steamLobbyService;
    private readonly Func<SessionServices> _createSessionServices;
    private readonly Func<bool> _isShowingMainMenu;
    private readonly Func<string> _connectedServerNameFallback;
    private readonly Func<string> _connectedServerDescriptionFallback;
    private readonly Action _viewChanged;
    private readonly Action _showConnectedToast;
    private readonly Action<string> _showDisconnectToast;
    private readonly Action<string> _warn;
    private readonly DirectConnectionFlow _directFlow;
    private readonly LocalLobbyConnectionFlow _localLobbyFlow;
    private readonly SteamLobbyConnectionFlow _steamLobbyFlow;
    /// <summary>
    /// Shared with the direct and Steam lobby flows but not the local lobby flow; each Advance here
    /// makes any version number handed out earlier fail IsCurrent.
    /// </summary>
    private readonly AppConnectionFlowVersion _flowVersion = new();

    public AppConnectionCoordinator(
        AppConnectionConfig config,
        AppConnectionState connection,
        AppConnectionProfile profile,
        AppClientTransportController clientTransport,
        IAppTransportFactory transportFactory,
        AppSessionController sessions,
        HostedServerController hostedServer,
        ISteamRuntime steamRuntime,
        ISteamLobbyService steamLobbyService,
        Func<SessionServices> createSessionServices,
        Func<ulong> instanceIdProvider,
        Func<bool> isShowingMainMenu,
        Func<string> connectedServerNameFallback,
        Func<string> connectedServerDescriptionFallback,
        Action viewChanged,
        Action showConnectedToast,
        Action<string> showDisconnectToast,
        Action<string>? warn = null)
    {
        _connection = connection;
        _profile = profile;
        _clientTransport = clientTransport;
        _sessions = sessions;
        _hostedServer = hostedServer;
        _steamLobbyService = steamLobbyService;
        _createSessionServices = createSessionServices;
        _isShowingMainMenu = isShowingMainMenu;
        _connectedServerNameFallback = connectedServerNameFallback;
        _connectedServerDescriptionFallback = connectedServerDescriptionFallback;
        _viewChanged = viewChanged;
        _showConnectedToast = showConnectedToast;
        _showDisconnectToast = showDisconnectToast;
        // Without a warn callback, warnings go to the log under the AppRoot tag.
        _warn = warn ?? (message => Log.Warn("AppRoot", message));
        _directFlow = new DirectConnectionFlow(
            config,
            _flowVersion,
            connection,
            profile,
            clientTransport,
            transportFactory,
            hostedServer,
            steamLobbyService);
        _localLobbyFlow = new LocalLobbyConnectionFlow(
            config,
            connection,
            profile,
            clientTransport,
            transportFactory,
            hostedServer,
            instanceIdProvider);
        _steamLobbyFlow = new SteamLobbyConnectionFlow(
            config,
            _flowVersion,
            connection,
            profile,
            clientTransport,
            transportFactory,
            sessions,
            hostedServer,
            steamRuntime,
            steamLobbyService);

        // Subscribed here and removed in Dispose; these handlers move the state to handshaking on
        // connect and to idle or failed on disconnect.
        _clientTransport.ConnectedToServer += OnClientConnected;
        _clientTransport.DisconnectedFromServer += OnClientDisconnected;
    }

    /// <summary>
    /// Read on every use rather than cached, so it reflects whatever transport the controller holds
    /// at that moment.
    /// </summary>
    private INetTransport Transport => _clientTransport.Current;

    public void Dispose()
    {
        _clientTransport.ConnectedToServer -= OnClientConnected;
        _clientTransport.DisconnectedFromServer -= OnClientDisconnected;
    }

    /// <summary>
    /// Does nothing until the connection state reports a timeout at nowMs. On timeout it records
    /// the error, advances the flow version, drops lobby passwords and leaves the Steam lobby. An
    /// active transport is disconnected so OnClientDisconnected finishes the teardown; an inactive
    /// one is failed right here. Example: if the disconnected event follows and the error is still
    /// recorded, the state fails with the timeout message and the toast reads "Connection timed out
    /// while waiting for the server."
    /// </summary>
    public void HandleJoinTimeout(ulong nowMs)
    {
        if (!_connection.HasTimedOut(nowMs))
            return;

        _connection.SetLastError("Connection timed out", false, false);
        // Warns with the stored message, falling back to the literal if the state returns none.
        _warn(_connection.PeekLastError() ?? "Connection timed out");
        _flowVersion.Advance();
        _profile.ClearLobbyPasswords();
        _steamLobbyService.LeaveLobby();

        if (Transport.IsActive)
        {
            _connection.StartDisconnecting("Connection timed out. Disconnecting...");
            Transport.Disconnect();
        }
        else
        {
            _connection.Fail(_connection.PeekLastError() ?? "Connection timed out", true, false);
        }
    }

    /// <summary>
    /// Tears down any current session and transport first, so the direct flow starts from the
    /// default transport with no session, hosted server or Steam lobby.
    /// </summary>
    public Error BeginJoin(string displayName, string address, int port, string lobbyPassword = "")
    {
        PrepareForNewConnectionFlow();
        return _directFlow.BeginJoin(displayName, address, port, lobbyPassword);
    }

    public Error BeginDirectHost(string displayName, string lobbyName, int port, string lobbyPassword)
    {
        PrepareForNewConnectionFlow();
        return _directFlow.BeginDirectHost(displayName, lobbyName, port, lobbyPassword);
    }

    /// <summary>
    /// Passes straight to the Steam flow without calling PrepareForNewConnectionFlow here, as do
    /// the other two Steam entry points.
    /// </summary>
    public Task<Error> BeginSteamPartyAsync(string lobbyName, string lobbyPassword)
    {
        return _steamLobbyFlow.BeginSteamPartyAsync(lobbyName, lobbyPassword);
    }

    public Error BeginLocalLobby(string displayName)
    {
        PrepareForNewConnectionFlow();
        return _localLobbyFlow.BeginLocalLobby(displayName);
    }

    public Task<Error> BeginSteamFriendLobbyJoinAsync(ulong lobbyId, string lobbyPassword)
    {
        return _steamLobbyFlow.BeginSteamFriendLobbyJoinAsync(lobbyId, lobbyPassword);
    }

    public Task<Error> BeginSteamLobbyJoinAsync(ulong lobbyId, string displayName, string lobbyPassword = "")
    {
        return _steamLobbyFlow.BeginSteamLobbyJoinAsync(lobbyId, displayName, lobbyPassword);
    }

    /// <summary>
    /// Only acts while a join is pending. The voluntary flag makes the coming disconnect go idle
    /// with no error and a null toast message. If no transport is active, no disconnect event will
    /// arrive, so the state is reset and the view refreshed here.
    /// </summary>
    public void CancelJoin()
    {
        if (!_connection.IsJoinPending)
            return;

        _flowVersion.Advance();
        _steamLobbyService.LeaveLobby();
        _connection.MarkVoluntaryDisconnect();
        _connection.ClearLastError();
        _profile.ClearRuntimeConnection();

        if (Transport.IsActive)
        {
            _connection.StartDisconnecting("Cancelling connection...");
            Transport.Disconnect();
        }
        else
        {
            _connection.SetIdle();
            _hostedServer.Clear();
            _viewChanged();
        }
    }

    /// <summary>
    /// Accepted only while handshaking, so a late or duplicate acceptance is ignored with a
    /// warning. A blank server name or description is replaced by the fallback callbacks' values,
    /// and a build mismatch only warns; the connection is still marked connected.
    /// </summary>
    public void MarkHandshakeAccepted(string serverName, string serverDescription, string buildVersion)
    {
        if (_connection.Lifecycle != AppLifecycleState.Handshaking)
        {
            _warn($"Ignoring handshake acceptance while app lifecycle is {_connection.Lifecycle}.");
            return;
        }

        _profile.SetConnectedServerMetadata(
            serverName,
            _connectedServerNameFallback(),
            serverDescription,
            _connectedServerDescriptionFallback());
        if (!BuildInfo.Matches(buildVersion))
        {
            _warn($"Server accepted handshake with unexpected build version '{buildVersion}' while local build is '{BuildInfo.Version}'.");
        }

        _connection.MarkConnected();
        _viewChanged();
        _showConnectedToast();
    }

    /// <summary>
    /// Records an error that OnClientDisconnected later reads back, together with its
    /// password-required flag, when it chooses the failed state.
    /// </summary>
    public void SetLastError(string message, bool passwordRequired = false)
    {
        _connection.SetLastError(message, true, passwordRequired);
    }

    /// <summary>
    /// Same teardown as CancelJoin but runs in any state; when no transport is active it resets
    /// state without calling the view-changed callback.
    /// </summary>
    public void LeaveSession()
    {
        _flowVersion.Advance();
        _steamLobbyService.LeaveLobby();
        _connection.MarkVoluntaryDisconnect();
        _connection.ClearLastError();
        _profile.ClearRuntimeConnection();

        if (Transport.IsActive)
        {
            _connection.StartDisconnecting("Leaving session...");
            Transport.Disconnect();
            return;
        }

        _connection.SetIdle();
        _hostedServer.Clear();
    }

    /// <summary>
    /// Handshaking is accepted too, so a repeated connected event starts a fresh client session;
    /// Start replaces any current one. A blank pending display name becomes "Player".
    /// </summary>
    private void OnClientConnected()
    {
        if (_connection.Lifecycle is not (AppLifecycleState.Connecting or AppLifecycleState.Handshaking))
        {
            _warn($"Ignoring client connected event while app lifecycle is {_connection.Lifecycle}.");
            return;
        }

        _connection.StartHandshaking("Connected. Waiting for server...");
        var client = new ClientSession
        {
            Name = "ClientSession",
            DisplayName = string.IsNullOrWhiteSpace(_profile.PendingDisplayName) ? "Player" : _profile.PendingDisplayName,
            LobbyPassword = _profile.PendingLobbyPassword,
            Services = _createSessionServices()
        };
        _sessions.Start(client);
        _viewChanged();
    }

    private void OnClientDisconnected()
    {
        // Whether this disconnect was marked voluntary decides both the toast and the final state.
        var voluntary = _connection.ConsumeVoluntaryDisconnect();
        // An unexpected drop from a live session outside the main menu, with no earlier error,
        // gets a generic error so it fails rather than going idle. Example: the server vanishes
        // mid-match, the error becomes "Disconnected from server", the toast reads "The server
        // closed the connection or became unreachable." and the state is failed.
        if (!voluntary &&
            _sessions.Current is not null &&
            !_isShowingMainMenu() &&
            !_connection.HasLastError)
        {
            _connection.SetLastError("Disconnected from server", false, false);
        }

        // Voluntary disconnects pass a null message to the toast callback.
        var disconnectToast = voluntary ? null : BuildDisconnectToastMessage(_connection.PeekLastError());

        // Preserve any unresolved last-error across the disconnect so the
        // main menu can still surface a meaningful message to the player.
        var priorError = _connection.PeekLastError();
        var priorPasswordRequired = _connection.LastErrorWasPasswordRequired;
        // With no recorded error, such as a drop seen from the main menu, the state goes idle; the
        // toast still gets the generic unreachable text because a null reason maps to it.
        if (voluntary || !_connection.HasLastError)
        {
            _connection.SetIdle();
        }
        else
        {
            _connection.Fail(priorError ?? "Disconnected from server", true, priorPasswordRequired);
        }
        _profile.ClearRuntimeConnection();
        _sessions.ClearCurrent();
        _hostedServer.Clear();
        _steamLobbyService.LeaveLobby();
        // Any non-default transport a flow installed is swapped back before the view refresh.
        if (!_clientTransport.IsDefaultTransport)
        {
            _clientTransport.RestoreDefault();
        }
        _viewChanged();
        _showDisconnectToast(disconnectToast);
    }

    /// <summary>
    /// Advances the flow version and, if a transport is live, disconnects it as voluntary before
    /// clearing the session, hosted server and Steam lobby. The voluntary flag is consumed at the
    /// end, so one left unconsumed by a disconnect event does not carry into the new flow.
    /// </summary>
    private void PrepareForNewConnectionFlow()
    {
        _flowVersion.Advance();
        if (Transport.IsActive)
        {
            _connection.MarkVoluntaryDisconnect();
            _connection.StartDisconnecting("Leaving current session...");
            Transport.Disconnect();
        }

        _sessions.ClearCurrent();
        _hostedServer.Clear();
        _steamLobbyService.LeaveLobby();
        if (!_clientTransport.IsDefaultTransport)
        {
            _clientTransport.RestoreDefault();
        }
        _connection.ConsumeVoluntaryDisconnect();
    }

    /// <summary>
    /// Maps the two built-in reasons to friendlier text, ignoring case; a blank reason gets the
    /// generic text and any other reason is shown trimmed. Example: "connection timed out" becomes
    /// "Connection timed out while waiting for the server.", and "  Wrong password " becomes "Wrong
    /// password".
    /// </summary>
    private static string BuildDisconnectToastMessage(string? reason)
    {
        if (string.IsNullOrWhiteSpace(reason) ||
            string.Equals(reason, "Disconnected from server", StringComparison.OrdinalIgnoreCase))
        {
            return "The server closed the connection or became unreachable.";
        }

        if (string.Equals(reason, "Connection timed out", StringComparison.OrdinalIgnoreCase))
        {
            return "Connection timed out while waiting for the server.";
        }

        return reason.Trim();
    }
}
