/*
 * Acts as the application's root node. At startup it picks up the singleton services and,
 * depending on the bootstrap mode, starts a dedicated server, a plain client or a local listen
 * host. It then swaps the main menu in and out as sessions start and end. Joining runs as a small
 * state machine (Idle, Connecting, Handshaking) whose start time _Process checks against a
 * ten-second timeout, and every new join, cancel, leave or timeout bumps _lobbyStartVersion so
 * that late Steam lobby results are dropped. Hosting runs a second ServerSession inside a hidden
 * SubViewport with its own bus, router, snapshot and registry slot, and the local client connects
 * to it over loopback or Steam relay transports. Each client transport is wired through
 * AttachClientTransport, so its connect and disconnect events drive session creation and teardown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using ButlersMansion.Core.DebugConsole;
using ButlersMansion.Core.Logging;
using ButlersMansion.Core.Settings;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Network.Snapshot;
using ButlersMansion.Network.Tick;
using ButlersMansion.Network.Transport;
using ButlersMansion.Platform.Steam;
using ButlersMansion.Sessions;
using ButlersMansion.UI.Toasts;
using ButlersMansion.UI.DebugConsole;
using ButlersMansion.UI.Hud;
using ButlersMansion.UI.MainMenu;
using ButlersMansion.UI.Scaling;

namespace ButlersMansion.App;

public partial class AppRoot : Node, ISessionAppCallbacks, ISessionRegistry, IMainMenuApp, IGameInfoRuntime
{
    /// <summary>
    /// Besides naming the scene to load, this path is what _currentScenePath holds while the menu
    /// is shown, and OnClientDisconnected compares against it to tell a dropped match from a drop
    /// at the menu.
    /// </summary>
    private const string MainMenuScene = "res://src/UI/MainMenu/main_menu.tscn";
    private const string GameInfoOverlayScene = "res://src/UI/Hud/game_info_overlay.tscn";
    private const string DisconnectToastIconPath = "res://assets/sprites/icons/butlers_mansion_icon_01_mansion_keyhole_1024.png";
    private const string ConnectedToastIconPath = "res://assets/sprites/icons/butlers_mansion_icon_01_mansion_keyhole_1024.png";
    /// <summary>
    /// Compared with the milliseconds since the last SetJoinState call, so moving from Connecting
    /// to Handshaking restarts the ten-second window rather than sharing one.
    /// </summary>
    private const uint JoinTimeoutMs = 10_000;
    private const float DisconnectToastDurationSeconds = 5f;
    private const float ConnectedToastDurationSeconds = 4f;

    /// <summary>
    /// The single child scene managed by ShowScene; null while no scene is shown, which is the case
    /// during a match.
    /// </summary>
    private Node? _currentView;
    private string? _currentScenePath;
    /// <summary>
    /// Set by any failing step and read by the menu through PeekLastError or ConsumeLastError.
    /// OnClientDisconnected only writes its generic text when this is still null, so a more
    /// specific earlier reason reaches the toast.
    /// </summary>
    private string? _lastError;
    private string _joinStatusText = string.Empty;
    private ClientJoinState _joinState = ClientJoinState.Idle;
    private ulong _joinStateStartedAtMs;
    /// <summary>
    /// Set just before a Disconnect that this class starts itself, so OnClientDisconnected shows no
    /// toast. It is cleared by that handler, or right away when no transport was active and no
    /// handler will run.
    /// </summary>
    private bool _voluntaryDisconnect;
    /// <summary>
    /// These null! fields are assigned in ResolveAutoloadServices during _Ready; most members
    /// dereference them without checks, so they must not be called before then.
    /// </summary>
    private AppBootstrap _bootstrap = null!;
    private INetTransport _transport = null!;
    private PacketBus _packetBus = null!;
    private PacketRouter _appPacketRouter = null!;
    private NetworkTickService _networkTick = null!;
    private SnapshotService _snapshot = null!;
    private AutoloadMatchRuntime _matchRuntime = null!;
    private ToastService? _toastService;
    /// <summary>
    /// The Steam services start as no-op stubs so the forwarding properties, the SteamLobbyChanged
    /// event and _ExitTree have something to call when Steam is disabled or _Ready has not run.
    /// </summary>
    private ISteamRuntime _steamRuntime = NoSteamRuntime.Instance;
    private ISteamLobbyService _steamLobbyService = NoSteamLobbyService.Instance;
    private ISteamAuthService _steamAuthService = NoSteamAuthService.Instance;
    private SteamAppIdSetupReport? _steamAppIdSetupReport;
    /// <summary>
    /// The client session, or in Server mode the dedicated server session, that is exposed through
    /// ISessionRegistry.Current.
    /// </summary>
    private Session? _currentSession;
    /// <summary>
    /// These four fields describe the hosted listen server and are always cleared together by
    /// ClearHostedServer.
    /// </summary>
    private Session? _listenServerSession;
    private SessionRegistrySlot? _listenServerRegistry;
    private SubViewport? _listenServerViewport;
    private LoopbackNetwork? _loopbackNetwork;
    /// <summary>
    /// Generation counter for async Steam lobby work. For example, BeginSteamPartyAsync captures 5
    /// before awaiting; if CancelJoin runs meanwhile the counter becomes 6, and on resuming the
    /// mismatch makes it leave the new lobby and return Ok without touching state.
    /// </summary>
    private int _lobbyStartVersion;
    private string _connectedServerName = string.Empty;
    private string _connectedServerDescription = string.Empty;
    /// <summary>
    /// The password the local ClientSession sends to the server it joins.
    /// </summary>
    private string _pendingLobbyPassword = string.Empty;
    /// <summary>
    /// The password the hosted server expects. The match services factory reads it through a
    /// lambda, so it sees the value current at the time of use rather than at session creation.
    /// </summary>
    private string _hostLobbyPassword = string.Empty;

    /// <summary>
    /// Set in _EnterTree and cleared in _ExitTree only if it still points at this node.
    /// </summary>
    public static AppRoot? Instance { get; private set; }
    public string PendingDisplayName { get; set; } = string.Empty;
    public string ConnectedAddress { get; private set; } = string.Empty;
    public int ConnectedPort { get; private set; }
    public bool IsSteamLobbyAvailable => _steamLobbyService.IsAvailable;
    public bool IsSteamOverlayAvailable => _steamLobbyService.IsOverlayEnabled;
    public bool IsSteamAvailable => _steamRuntime.IsAvailable;
    public ulong LocalSteamId => _steamRuntime.LocalSteamId;
    public string LocalSteamPersonaName => _steamRuntime.LocalPersonaName;
    public string SteamRelayStatus => _steamRuntime.RelayStatus;
    public SteamLobbySession? CurrentSteamLobby => _steamLobbyService.CurrentLobby;
    public IReadOnlyList<SteamLobbyMember> CurrentSteamLobbyMembers => _steamLobbyService.CurrentMembers;
    /// <summary>
    /// True in both Connecting and Handshaking.
    /// </summary>
    public bool IsJoinPending => _joinState != ClientJoinState.Idle;
    public string JoinStatusText => _joinStatusText;
    /// <summary>
    /// The null-conditional covers reads before _Ready, when _transport is still null.
    /// </summary>
    public string NetworkTransportName => _transport?.GetType().Name ?? string.Empty;

    /// <summary>
    /// Private backing events for the explicit ISessionRegistry implementation, so only code that
    /// holds the registry interface can subscribe.
    /// </summary>
    private event Action<Session>? _sessionStarted;

    private event Action? _sessionEnded;

    public event Action? ClientJoinStateChanged;

    /// <summary>
    /// Subscriptions are forwarded to whichever lobby service object is current. A handler added
    /// before _Ready attaches to the NoSteamLobbyService instance, not to the service that
    /// ResolveAutoloadServices may create later.
    /// </summary>
    public event Action? SteamLobbyChanged
    {
        add => _steamLobbyService.LobbyChanged += value;
        remove => _steamLobbyService.LobbyChanged -= value;
    }

    Session? ISessionRegistry.Current => _currentSession;

    event Action<Session>? ISessionRegistry.Started
    {
        add => _sessionStarted += value;
        remove => _sessionStarted -= value;
    }

    event Action? ISessionRegistry.Ended
    {
        add => _sessionEnded += value;
        remove => _sessionEnded -= value;
    }

    public override void _EnterTree()
    {
        // _EnterTree runs before _Ready, so Instance is already set while this node performs its
        // setup.
        Instance = this;
    }

    public override void _Ready()
    {
        // The order matters: services must be resolved before ConfigureAutoloadServices wires the
        // bus and router to them, and the router must be configured before the toast handler is
        // registered on it.
        ResolveAutoloadServices();
        ConfigureAutoloadServices();
        // Registers toast packets sent by the server to clients, with this node as the owner that
        // _ExitTree unsubscribes.
        _appPacketRouter.OnClient<ToastNotificationPacket>(this, OnToastNotification);
        RegisterSteamConsoleCommands();
        var bootstrap = _bootstrap;
        Log.Info("AppRoot", $"Starting in {bootstrap.Mode} mode");
        // Needs the Steam runtime and services that ResolveAutoloadServices chose, so it must come
        // after that call.
        InitializeSteam();

        // The console and game info overlays are added only for processes that render, not for a
        // dedicated server or a headless display.
        if (bootstrap.Mode != AppMode.Server && DisplayServer.GetName() != "headless")
        {
            AddChild(new ConsoleOverlay { Name = "ConsoleOverlay" });
            AddGameInfoOverlay();
        }

        switch (bootstrap.Mode)
        {
            case AppMode.Server:
                // A dedicated server that cannot bind ends the process with exit code 1 instead of
                // running without a transport.
                var serverError = _transport.StartServer(new IpListenTarget(bootstrap.Bind, bootstrap.Port), bootstrap.MaxPlayers);
                if (serverError != Error.Ok)
                {
                    Log.Error("AppRoot", $"Server failed to start: {serverError}");
                    GetTree().Quit(exitCode: 1);
                    return;
                }
                StartSession(new ServerSession
                {
                    Name = "ServerSession",
                    Services = CreateSessionServices()
                });
                break;

            case AppMode.Client:
                // Attaching the transport that is already current still unsubscribes and
                // resubscribes its handlers, so they are attached exactly once. The menu is then
                // shown.
                AttachClientTransport(_transport);
                UpdateView();
                if (bootstrap.ConnectLobbyId is { } lobbyId)
                {
                    // A lobby id given at launch starts a Steam join in the background; the task
                    // result is dropped, and failures surface through _lastError and
                    // ClientJoinStateChanged.
                    _ = BeginSteamLobbyJoinAsync(lobbyId, _steamRuntime.LocalPersonaName);
                }
                break;

            case AppMode.ListenHost:
                AttachClientTransport(_transport);
                // ListenHost mode immediately hosts a loopback lobby and joins it as "Host".
                BeginLocalLobby("Host");
                break;
        }
    }

    public override void _Process(double delta)
    {
        // Polling order each frame: Steam callbacks first, then the hosted server transport, then
        // the client transport, and finally the loopback network pump that moves queued data
        // between them.
        _steamRuntime.RunCallbacks();
        PollManualTransport(_listenServerSession?.Services.Transport);
        PollManualTransport(_transport);
        _loopbackNetwork?.Pump();

        // The timeout check below applies only while a join is pending.
        if (_joinState == ClientJoinState.Idle)
        {
            return;
        }

        // Both values come from Time.GetTicksMsec, and _joinStateStartedAtMs is refreshed by every
        // SetJoinState call.
        var elapsedMs = Time.GetTicksMsec() - _joinStateStartedAtMs;
        if (elapsedMs < JoinTimeoutMs)
        {
            return;
        }

        _lastError = "Connection timed out";
        Log.Warn("AppRoot", _lastError);
        // Bumping the counter makes any awaited Steam lobby call discard its result.
        _lobbyStartVersion++;
        _pendingLobbyPassword = string.Empty;
        _hostLobbyPassword = string.Empty;
        _steamLobbyService.LeaveLobby();
        // _voluntaryDisconnect stays false here, so if the transport raises
        // DisconnectedFromServer, OnClientDisconnected resets the state and shows the "Connection
        // timed out" toast. With no active transport there is no event to wait for, so the state
        // is reset directly.
        if (_transport.IsActive)
        {
            _transport.Disconnect();
        }
        else
        {
            SetJoinState(ClientJoinState.Idle, string.Empty);
        }
    }

    public string? PeekLastError() => _lastError;

    /// <summary>
    /// Read-and-clear, so each error message is shown only once.
    /// </summary>
    public string? ConsumeLastError()
    {
        var value = _lastError;
        _lastError = null;
        return value;
    }

    /// <summary>
    /// Raises ClientJoinStateChanged even though the join state is unchanged, so listeners refresh
    /// and pick up the new error.
    /// </summary>
    public void SetLastError(string message)
    {
        _lastError = message;
        ClientJoinStateChanged?.Invoke();
    }

    /// <summary>
    /// Joins a server by IP address and port through the shared NetTransport.
    /// </summary>
    public Error BeginJoin(string displayName, string address, int port)
    {
        _lobbyStartVersion++;
        _steamLobbyService.LeaveLobby();
        // When a loopback or Steam transport is attached, the shared NetTransport is reattached
        // first. The previous transport is disconnected only afterwards, when its handlers are
        // already removed, so its disconnect does not run OnClientDisconnected.
        if (!ReferenceEquals(_transport, NetTransport.Instance))
        {
            var previousTransport = _transport;
            ClearHostedServer();
            AttachClientTransport(NetTransport.Instance);
            if (previousTransport.IsActive)
            {
                previousTransport.Disconnect();
            }

            ClearCurrentSession();
        }

        _lastError = null;
        _pendingLobbyPassword = string.Empty;
        _hostLobbyPassword = string.Empty;
        ClearConnectionMetadata();
        PendingDisplayName = displayName;
        ConnectedAddress = address;
        ConnectedPort = port;
        // The join state is set before StartClient so the timeout clock is running. On failure the
        // address and port are rolled back and the transport error is returned unchanged.
        SetJoinState(ClientJoinState.Connecting, $"Connecting to {address}:{port}...");

        var error = _transport.StartClient(new IpConnectionTarget(address, port));
        if (error != Error.Ok)
        {
            _lastError = $"Connect failed: {error}";
            ConnectedAddress = string.Empty;
            ConnectedPort = 0;
            SetJoinState(ClientJoinState.Idle, string.Empty);
        }

        return error;
    }

    public async Task<Error> BeginSteamPartyAsync(string lobbyPassword)
    {
        // Captures the new generation so the check after the await can detect a newer join,
        // cancel, leave or timeout.
        int startVersion = ++_lobbyStartVersion;
        string normalizedPassword = NormalizeLobbyPassword(lobbyPassword);

        // Returns Failed here, while BeginSteamLobbyJoinAsync returns Unavailable for the same
        // condition.
        if (!_steamLobbyService.IsAvailable)
        {
            _lastError = "Steam is unavailable";
            SetJoinState(ClientJoinState.Idle, string.Empty);
            return Error.Failed;
        }

        _lastError = null;
        SetJoinState(ClientJoinState.Connecting, "Creating Steam lobby...");
        // The lobby is friends-only and carries the relay metadata from CreateSteamLobbyMetadata,
        // which joining clients need to find the host.
        var lobbyResult = await _steamLobbyService.CreateLobbyAsync(
            new SteamLobbyCreateRequest(
                _bootstrap.MaxPlayers,
                CreateSteamLobbyMetadata(),
                FriendsOnly: true,
                Password: normalizedPassword));

        if (startVersion != _lobbyStartVersion)
        {
            _steamLobbyService.LeaveLobby();
            return Error.Ok;
        }

        // The failure message from the lobby service is kept as _lastError.
        if (!lobbyResult.Succeeded)
        {
            _lastError = lobbyResult.ErrorMessage;
            _pendingLobbyPassword = string.Empty;
            _hostLobbyPassword = string.Empty;
            SetJoinState(ClientJoinState.Idle, string.Empty);
            return Error.Failed;
        }

        // Hosts a relay server and connects this process to it as a client.
        var error = BeginSteamRelayLobby(_steamRuntime.LocalPersonaName, normalizedPassword);
        if (error != Error.Ok)
        {
            _pendingLobbyPassword = string.Empty;
            _hostLobbyPassword = string.Empty;
            // The lobby just created is left again when the relay server or client fails to start.
            _steamLobbyService.LeaveLobby();
        }

        return error;
    }

    public Error BeginLocalLobby(string displayName)
    {
        ClearHostedServer();
        _lastError = null;
        _pendingLobbyPassword = string.Empty;
        _hostLobbyPassword = string.Empty;
        ClearConnectionMetadata();
        // A blank name falls back to "Host".
        PendingDisplayName = string.IsNullOrWhiteSpace(displayName) ? "Host" : displayName;
        ConnectedAddress = "loopback";
        ConnectedPort = 0;
        SetJoinState(ClientJoinState.Connecting, "Starting local lobby...");

        var network = new LoopbackNetwork();
        // The listen name includes this node's instance id, so each AppRoot uses its own name on
        // the loopback network.
        var loopbackName = $"listen-host-{GetInstanceId()}";
        var serverTransport = new LoopbackNetTransport();
        var serverError = serverTransport.StartServer(new LoopbackListenTarget(network, loopbackName), _bootstrap.MaxPlayers);
        if (serverError != Error.Ok)
        {
            _lastError = $"Local server failed: {serverError}";
            SetJoinState(ClientJoinState.Idle, string.Empty);
            return serverError;
        }

        // The network is stored only after the server starts, and from then on _Process pumps it
        // every frame.
        _loopbackNetwork = network;
        StartListenServerSession(serverTransport);

        var clientTransport = new LoopbackNetTransport();
        // The client transport is attached before StartClient so that ConnectedToServer reaches
        // OnClientConnected.
        AttachClientTransport(clientTransport);
        var clientError = clientTransport.StartClient(new LoopbackConnectionTarget(network, loopbackName));
        if (clientError != Error.Ok)
        {
            _lastError = $"Local connect failed: {clientError}";
            // A failed local connect tears down the hosted server and returns to the shared
            // NetTransport.
            ClearHostedServer();
            AttachClientTransport(NetTransport.Instance);
            ConnectedAddress = string.Empty;
            ConnectedPort = 0;
            SetJoinState(ClientJoinState.Idle, string.Empty);
            return clientError;
        }

        return Error.Ok;
    }

    private Error BeginSteamRelayLobby(string displayName, string lobbyPassword)
    {
        ClearHostedServer();
        // A local Steam id of zero is treated as having no Steam identity, so the relay cannot be
        // addressed.
        if (_steamRuntime.LocalSteamId == 0)
        {
            _lastError = "Steam identity is unavailable";
            SetJoinState(ClientJoinState.Idle, string.Empty);
            return Error.Failed;
        }

        _lastError = null;
        // The normalized host password is also used as the local client's pending password, so the
        // host's own client passes the server's check.
        _hostLobbyPassword = NormalizeLobbyPassword(lobbyPassword);
        _pendingLobbyPassword = _hostLobbyPassword;
        ClearConnectionMetadata();
        PendingDisplayName = string.IsNullOrWhiteSpace(displayName) ? _steamRuntime.LocalPersonaName : displayName;
        // Addresses take the form "steam:<id>", which TryParseSteamAddress and
        // IsLocalSteamRelayAddress read back when building toast text and name fallbacks.
        ConnectedAddress = "steam:" + _steamRuntime.LocalSteamId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        ConnectedPort = NetworkTransportDefaults.SteamRelayVirtualPort;
        SetJoinState(ClientJoinState.Connecting, "Starting Steam relay lobby...");

        var serverTransport = new SteamNetTransport();
        var serverError = serverTransport.StartServer(
            new SteamRelayListenTarget(NetworkTransportDefaults.SteamRelayVirtualPort),
            _bootstrap.MaxPlayers);
        if (serverError != Error.Ok)
        {
            _lastError = $"Steam relay server failed: {serverError}";
            _hostLobbyPassword = string.Empty;
            _pendingLobbyPassword = string.Empty;
            SetJoinState(ClientJoinState.Idle, string.Empty);
            return serverError;
        }

        StartListenServerSession(serverTransport);

        var clientTransport = new SteamNetTransport();
        AttachClientTransport(clientTransport);
        var clientError = clientTransport.StartClient(
            new SteamRelayConnectionTarget(_steamRuntime.LocalSteamId, NetworkTransportDefaults.SteamRelayVirtualPort));
        if (clientError != Error.Ok)
        {
            _lastError = $"Steam relay connect failed: {clientError}";
            _hostLobbyPassword = string.Empty;
            _pendingLobbyPassword = string.Empty;
            ClearHostedServer();
            AttachClientTransport(NetTransport.Instance);
            ConnectedAddress = string.Empty;
            ConnectedPort = 0;
            SetJoinState(ClientJoinState.Idle, string.Empty);
            return clientError;
        }

        return Error.Ok;
    }

    public Task<Error> BeginSteamFriendLobbyJoinAsync(ulong lobbyId, string lobbyPassword)
    {
        return BeginSteamLobbyJoinAsync(lobbyId, _steamRuntime.LocalPersonaName, lobbyPassword);
    }

    public Task<IReadOnlyList<SteamFriendLobbySession>> ListSteamFriendLobbiesAsync()
    {
        return _steamLobbyService.ListFriendLobbiesAsync();
    }

    public Task<IReadOnlyList<SteamFriendPresence>> ListSteamFriendsAsync()
    {
        return _steamLobbyService.ListFriendsAsync();
    }

    /// <summary>
    /// Shared by launch arguments, friend invites, the steam_join command and the menu; the
    /// password is optional.
    /// </summary>
    private async Task<Error> BeginSteamLobbyJoinAsync(ulong lobbyId, string displayName, string lobbyPassword = "")
    {
        int startVersion = ++_lobbyStartVersion;
        string normalizedPassword = NormalizeLobbyPassword(lobbyPassword);
        _lastError = null;
        if (!_steamLobbyService.IsAvailable)
        {
            _lastError = "Steam is unavailable";
            SetJoinState(ClientJoinState.Idle, string.Empty);
            return Error.Unavailable;
        }

        // Any existing connection is torn down before the join state is set.
        PrepareForSteamLobbyJoin();
        SetJoinState(ClientJoinState.Connecting, "Joining Steam lobby...");
        var joinResult = await _steamLobbyService.JoinLobbyAsync(lobbyId);
        // Each await is followed by a generation check; a stale result leaves the joined lobby and
        // reports Ok.
        if (startVersion != _lobbyStartVersion)
        {
            _steamLobbyService.LeaveLobby();
            return Error.Ok;
        }

        // A successful result without a Lobby object is still treated as a failure.
        if (!joinResult.Succeeded || joinResult.Lobby is null)
        {
            _lastError = joinResult.ErrorMessage;
            SetJoinState(ClientJoinState.Idle, string.Empty);
            return Error.Failed;
        }

        // A lobby that cannot be turned into a relay target is left right away, so the client does
        // not stay a member of a lobby it cannot connect to.
        if (!TryCreateSteamRelayConnectionTarget(joinResult.Lobby, out var target, out var targetError))
        {
            _steamLobbyService.LeaveLobby();
            _lastError = targetError;
            SetJoinState(ClientJoinState.Idle, string.Empty);
            return Error.Failed;
        }

        return BeginSteamRelayJoin(displayName, target, normalizedPassword);
    }

    private Error BeginSteamRelayJoin(
        string displayName,
        SteamRelayConnectionTarget target,
        string lobbyPassword)
    {
        // Drops any current client session and any hosted server before connecting to a remote
        // Steam host.
        ClearCurrentSession();
        ClearHostedServer();
        _lastError = null;
        _hostLobbyPassword = string.Empty;
        // The lobby password is stored for the ClientSession created when the connection is
        // established.
        _pendingLobbyPassword = NormalizeLobbyPassword(lobbyPassword);
        ClearConnectionMetadata();
        PendingDisplayName = string.IsNullOrWhiteSpace(displayName) ? _steamRuntime.LocalPersonaName : displayName;
        ConnectedAddress = "steam:" + target.SteamId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        ConnectedPort = target.VirtualPort;
        SetJoinState(ClientJoinState.Connecting, "Connecting to Steam host...");

        var transport = new SteamNetTransport();
        AttachClientTransport(transport);
        var error = transport.StartClient(target);
        if (error != Error.Ok)
        {
            _lastError = $"Steam relay connect failed: {error}";
            _pendingLobbyPassword = string.Empty;
            // A failed connect leaves the Steam lobby and returns to the shared NetTransport.
            _steamLobbyService.LeaveLobby();
            AttachClientTransport(NetTransport.Instance);
            ConnectedAddress = string.Empty;
            ConnectedPort = 0;
            SetJoinState(ClientJoinState.Idle, string.Empty);
        }

        return error;
    }

    private void PrepareForSteamLobbyJoin()
    {
        // With an active transport, the disconnect is marked voluntary so OnClientDisconnected
        // cleans up without a toast. Otherwise the cleanup is done here directly.
        if (_transport.IsActive)
        {
            _voluntaryDisconnect = true;
            _transport.Disconnect();
        }
        else
        {
            ClearCurrentSession();
            ClearHostedServer();
        }

        // Makes sure a loopback or Steam transport left over from hosting is replaced by the
        // shared NetTransport.
        if (!ReferenceEquals(_transport, NetTransport.Instance))
        {
            AttachClientTransport(NetTransport.Instance);
        }
    }

    public void CancelJoin()
    {
        // Does nothing while no join is pending.
        if (_joinState == ClientJoinState.Idle)
        {
            return;
        }

        _lobbyStartVersion++;
        _steamLobbyService.LeaveLobby();
        _voluntaryDisconnect = true;
        _lastError = null;
        _pendingLobbyPassword = string.Empty;
        _hostLobbyPassword = string.Empty;
        ClearConnectionMetadata();
        // The join state is reset before Disconnect, so the UI already shows Idle when the
        // disconnect handler runs.
        SetJoinState(ClientJoinState.Idle, string.Empty);
        if (_transport.IsActive)
        {
            _transport.Disconnect();
        }
        else
        {
            // No disconnect handler runs on this path, so the flag is reset here and the cleanup
            // and view update happen directly.
            _voluntaryDisconnect = false;
            ClearHostedServer();
            UpdateView();
        }
    }

    public override void _ExitTree()
    {
        // Removes everything registered with this node as owner: the console commands and the
        // packet router subscriptions.
        ConsoleService.Instance?.Commands.UnregisterOwner(this);
        _appPacketRouter?.UnsubscribeOwner(this);
        _steamLobbyService.LobbyJoinRequested -= OnSteamLobbyJoinRequested;
        if (_steamLobbyService is FacepunchSteamLobbyService steamLobby)
        {
            steamLobby.UnsubscribeCallbacks();
        }

        _steamAuthService.UnsubscribeCallbacks();
        _steamRuntime.Shutdown();
        // Clears Instance only if another AppRoot has not replaced it.
        if (ReferenceEquals(Instance, this))
        {
            Instance = null;
        }
    }

    public void MarkHandshakeAccepted(string serverName, string serverDescription)
    {
        // Blank values from the server are replaced by the lobby metadata or bootstrap fallbacks.
        _connectedServerName = NormalizeConnectionMetadata(serverName, ConnectedServerNameFallback());
        _connectedServerDescription = NormalizeConnectionMetadata(serverDescription, ConnectedServerDescriptionFallback());
        // Ending the join moves the view out of the menu only if the session already has a Match;
        // UpdateView decides that.
        SetJoinState(ClientJoinState.Idle, string.Empty);
        UpdateView();
        ShowConnectedToast();
    }

    /// <summary>
    /// Works like CancelJoin, but it also runs when no join is pending and does not update the view
    /// when no transport was active.
    /// </summary>
    public void LeaveSession()
    {
        _lobbyStartVersion++;
        _steamLobbyService.LeaveLobby();
        _voluntaryDisconnect = true;
        _lastError = null;
        _pendingLobbyPassword = string.Empty;
        _hostLobbyPassword = string.Empty;
        ClearConnectionMetadata();
        SetJoinState(ClientJoinState.Idle, string.Empty);
        if (_transport.IsActive)
        {
            _transport.Disconnect();
            return;
        }

        _voluntaryDisconnect = false;
        ClearHostedServer();
    }

    public Task<SteamLobbyAvatarImage?> LoadSteamLobbyAvatarAsync(ulong steamId)
    {
        return _steamLobbyService.LoadAvatarAsync(steamId);
    }

    public bool OpenSteamInviteOverlay()
    {
        return _steamLobbyService.OpenInviteOverlay();
    }

    public NetworkDiagnosticsSnapshot GetNetworkDiagnosticsSnapshot()
    {
        // Returns a default snapshot when no transport is set.
        return _transport?.GetDiagnosticsSnapshot() ?? default;
    }

    private void OnClientConnected()
    {
        // Entering Handshaking restarts the timeout clock; MarkHandshakeAccepted later returns the
        // state to Idle.
        SetJoinState(ClientJoinState.Handshaking, "Connected. Waiting for server...");
        // The client session takes the pending name, with "Player" when blank, and the pending
        // lobby password. StartSession replaces any existing session.
        var session = new ClientSession
        {
            Name = "ClientSession",
            DisplayName = string.IsNullOrWhiteSpace(PendingDisplayName) ? "Player" : PendingDisplayName,
            LobbyPassword = _pendingLobbyPassword,
            Services = CreateSessionServices()
        };
        StartSession(session);
    }

    private void OnClientDisconnected()
    {
        // The flag is read before it is reset below.
        var wasVoluntary = _voluntaryDisconnect;
        // Treat transport drops while a session is active and not returning to menu as lost connection
        if (!wasVoluntary && _currentSession != null && _currentScenePath != MainMenuScene && _lastError == null)
        {
            _lastError = "Disconnected from server";
        }

        // A voluntary disconnect gives a null message, which ShowDisconnectToast ignores. For
        // example, after a timeout, _lastError "Connection timed out" becomes "Connection timed
        // out while waiting for the server."
        var disconnectMessage = wasVoluntary ? null : BuildDisconnectToastMessage(_lastError);
        _voluntaryDisconnect = false;
        SetJoinState(ClientJoinState.Idle, string.Empty);
        ConnectedAddress = string.Empty;
        ConnectedPort = 0;
        _pendingLobbyPassword = string.Empty;
        _hostLobbyPassword = string.Empty;
        ClearConnectionMetadata();
        // The client session is cleared before the hosted server, and the shared NetTransport is
        // reattached only if another transport was in use.
        ClearCurrentSession();
        ClearHostedServer();
        _steamLobbyService.LeaveLobby();
        if (!ReferenceEquals(_transport, NetTransport.Instance))
        {
            AttachClientTransport(NetTransport.Instance);
        }

        UpdateView();
        ShowDisconnectToast(disconnectMessage);
    }

    private void ShowConnectedToast()
    {
        var message = BuildConnectedToastMessage();
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        // Falls back to ToastService.Instance when no toast service was cached at startup; with
        // neither present, no toast is shown.
        var toastService = _toastService ?? ToastService.Instance;
        toastService?.Show(new ToastRequest
        {
            Title = "Connected",
            Message = message,
            DurationSeconds = ConnectedToastDurationSeconds,
            Position = ToastPosition.BottomLeft,
            IconPath = ConnectedToastIconPath
        });
    }

    private void ShowDisconnectToast(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        var toastService = _toastService ?? ToastService.Instance;
        toastService?.Show(new ToastRequest
        {
            Title = "Connection Lost",
            Message = message,
            DurationSeconds = DisconnectToastDurationSeconds,
            Position = ToastPosition.BottomLeft,
            IconPath = DisconnectToastIconPath
        });
    }

    /// <summary>
    /// Joins the parts with " - ". For example, server "Mansion", description "Private mansion
    /// session", lobby 12 and host 34 give "Mansion - Steam lobby 12 - host 34", because that
    /// description is treated as a default and dropped.
    /// </summary>
    private string BuildConnectedToastMessage()
    {
        var parts = new List<string>
        {
            NormalizeConnectionMetadata(_connectedServerName, ConnectedServerNameFallback())
        };

        var description = ConnectedServerDescriptionForToast();
        if (!string.IsNullOrWhiteSpace(description))
        {
            parts.Add(description);
        }

        // A Steam lobby wins over the address; a loopback address shows "local lobby"; a Steam
        // address shows the host id and any positive port; any other address shows address:port,
        // or the bare address when the port is zero.
        var lobby = CurrentSteamLobby;
        if (lobby is not null)
        {
            parts.Add("Steam lobby " + lobby.LobbyId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (TryGetLobbyHostSteamId(lobby, out var hostSteamId))
            {
                parts.Add("host " + hostSteamId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }
        else if (ConnectedAddress == "loopback")
        {
            parts.Add("local lobby");
        }
        else if (TryParseSteamAddress(ConnectedAddress, out var steamId))
        {
            parts.Add("Steam host " + steamId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (ConnectedPort > 0)
            {
                parts.Add("port " + ConnectedPort.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }
        else if (!string.IsNullOrWhiteSpace(ConnectedAddress))
        {
            parts.Add(ConnectedPort > 0
                ? ConnectedAddress + ":" + ConnectedPort.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : ConnectedAddress);
        }

        return string.Join(" - ", parts);
    }

    private static string BuildDisconnectToastMessage(string? reason)
    {
        // A blank reason and the generic drop text both map to one fixed sentence, and the timeout
        // text maps to its own sentence. Any other reason is shown trimmed.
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

    /// <summary>
    /// Priority order: the lobby's server_name, then the bootstrap ServerName when this process
    /// hosts the game (loopback or its own relay), and otherwise "Server".
    /// </summary>
    private string ConnectedServerNameFallback()
    {
        if (CurrentSteamLobby?.Metadata.TryGetValue("server_name", out var name) == true)
        {
            return NormalizeConnectionMetadata(name, "Server");
        }

        return ConnectedAddress == "loopback" || IsLocalSteamRelayAddress()
            ? NormalizeConnectionMetadata(_bootstrap.ServerName, "Server")
            : "Server";
    }

    private string ConnectedServerDescriptionFallback()
    {
        if (CurrentSteamLobby?.Metadata.TryGetValue("server_description", out var description) == true)
        {
            return NormalizeConnectionMetadata(description, string.Empty);
        }

        return string.Empty;
    }

    /// <summary>
    /// True when the connected address is this user's own nonzero Steam id, meaning this process
    /// hosts the relay server.
    /// </summary>
    private bool IsLocalSteamRelayAddress()
    {
        return TryParseSteamAddress(ConnectedAddress, out var steamId)
               && _steamRuntime.LocalSteamId != 0
               && steamId == _steamRuntime.LocalSteamId;
    }

    private string ConnectedServerDescriptionForToast()
    {
        if (string.IsNullOrWhiteSpace(_connectedServerDescription))
        {
            return string.Empty;
        }

        var description = _connectedServerDescription.Trim();
        // A description equal to the server name, or to "Private mansion session", ignoring case,
        // counts as a default and is dropped from the toast.
        var isGeneratedDefault = string.Equals(
            description,
            _connectedServerName,
            StringComparison.OrdinalIgnoreCase)
            || string.Equals(description, "Private mansion session", StringComparison.OrdinalIgnoreCase);
        return isGeneratedDefault ? string.Empty : description;
    }

    private void ClearConnectionMetadata()
    {
        _connectedServerName = string.Empty;
        _connectedServerDescription = string.Empty;
    }

    private static bool TryGetLobbyHostSteamId(SteamLobbySession lobby, out ulong steamId)
    {
        // NumberStyles.None rejects signs and whitespace. A missing, malformed or zero
        // host_steam_id falls back to the lobby owner, and the method returns false only when the
        // owner id is zero too.
        if (lobby.Metadata.TryGetValue("host_steam_id", out var raw)
            && ulong.TryParse(raw, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out steamId)
            && steamId != 0)
        {
            return true;
        }

        steamId = lobby.OwnerSteamId;
        return steamId != 0;
    }

    private static bool TryParseSteamAddress(string address, out ulong steamId)
    {
        // The "steam:" prefix matches case-insensitively; "steam:" with no digits, "steam:0" or
        // any other text gives false.
        steamId = 0;
        if (address.StartsWith("steam:", StringComparison.OrdinalIgnoreCase))
        {
            var raw = address["steam:".Length..];
            return ulong.TryParse(raw, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out steamId)
                   && steamId != 0;
        }

        return false;
    }

    private static string NormalizeConnectionMetadata(string? value, string fallback)
    {
        var normalized = value?.Trim() ?? string.Empty;
        return string.IsNullOrWhiteSpace(normalized) ? fallback : normalized;
    }

    /// <summary>
    /// Only trims, so a password of spaces becomes empty.
    /// </summary>
    private static string NormalizeLobbyPassword(string? value)
    {
        return value?.Trim() ?? string.Empty;
    }

    private void UpdateView()
    {
        // The menu is hidden only when the transport is active and the session has a Match. During
        // Handshaking, for example, Match is still null and the menu stays.
        var scenePath = _transport.IsActive && _currentSession?.Match != null
            ? null
            : MainMenuScene;

        ShowScene(scenePath);
    }

    private void ShowScene(string? path)
    {
        // Showing the current path again does nothing, so repeated UpdateView calls are cheap.
        if (path == _currentScenePath)
        {
            return;
        }

        PackedScene? scene = null;
        if (path is not null)
        {
            scene = GD.Load<PackedScene>(path);
            // If loading fails, the current view and path are left as they were.
            if (scene is null)
            {
                Log.Error("AppRoot", $"Could not load scene at {path}.");
                return;
            }
        }

        _currentScenePath = path;
        if (_currentView is not null)
        {
            // QueueFree frees the node at the end of the frame, so the old and new view briefly
            // exist together.
            _currentView.QueueFree();
            _currentView = null;
        }

        if (scene is not null)
        {
            _currentView = scene.Instantiate();
            if (_currentView is MainMenu mainMenu)
            {
                // The menu is configured before AddChild, so its values are set when it enters the
                // tree.
                mainMenu.Configure(this, _bootstrap.Port);
            }

            AddChild(_currentView);
        }
    }

    private void AddGameInfoOverlay()
    {
        var scene = GD.Load<PackedScene>(GameInfoOverlayScene);
        if (scene is null)
        {
            Log.Error("AppRoot", $"Could not load game info overlay scene at {GameInfoOverlayScene}.");
            return;
        }

        var overlay = scene.Instantiate();
        // A scene with an unexpected root type is still added, with a warning and without
        // configuration.
        if (overlay is GameInfoOverlay configurableOverlay)
        {
            configurableOverlay.Configure(this);
        }
        else
        {
            Log.Warn("AppRoot", $"Game info overlay scene at {GameInfoOverlayScene} does not use GameInfoOverlay.");
        }

        AddChild(overlay);
    }

    private SessionServices CreateSessionServices()
    {
        // Each client session gets a fresh router fed by the app-level PacketBus; ExposeAsInstance
        // is false so it does not take over PacketRouter.Instance.
        var router = new PacketRouter { Name = "PacketRouter", ExposeAsInstance = false };
        router.Configure(_packetBus);
        return CreateSessionServices(_transport, router, _snapshot, this);
    }

    private SessionServices CreateSessionServices(
        INetTransport transport,
        PacketRouter packetRouter,
        SnapshotService snapshot,
        ISessionRegistry sessionRegistry)
    {
        var matchServicesFactory = new AutoloadMatchServicesFactory(
            _bootstrap,
            () => _hostLobbyPassword,
            transport,
            packetRouter,
            _networkTick,
            snapshot,
            _steamAuthService,
            _matchRuntime,
            _matchRuntime);
        // Called for every session, so the shared SnapshotService is pointed at the newest
        // session's router, transport and registry.
        snapshot.Configure(packetRouter, transport, sessionRegistry);
        return new SessionServices(transport, packetRouter, matchServicesFactory, _steamAuthService, this);
    }

    private void StartListenServerSession(INetTransport serverTransport)
    {
        // The listen server gets its own bus, router and snapshot on the server transport, kept
        // apart from the autoload services the local client uses.
        var bus = new PacketBus { Name = "PacketBus", ExposeAsInstance = false };
        bus.Configure(serverTransport);

        var router = new PacketRouter { Name = "PacketRouter", ExposeAsInstance = false };
        router.Configure(bus);

        var snapshot = new SnapshotService { Name = "SnapshotService", ExposeAsInstance = false };
        var registry = new SessionRegistrySlot();
        var session = new ServerSession
        {
            Name = "ListenServerSession",
            Services = CreateSessionServices(serverTransport, router, snapshot, registry)
        };
        // The bus and snapshot are parented under the session so freeing it frees them;
        // StartSession adds the router.
        session.AddChild(bus);
        session.AddChild(snapshot);
        StartSession(session, registry);
        _listenServerSession = session;
        _listenServerRegistry = registry;
    }

    private void StartSession(Session session)
    {
        // Starting a session ends any current one first, which raises Ended before the new
        // Started.
        if (_currentSession is not null)
        {
            ClearCurrentSession();
        }

        // The router is made a child of the session only if it has no parent yet.
        if (session.Services.PacketRouter.GetParent() is null)
        {
            session.AddChild(session.Services.PacketRouter);
        }

        _currentSession = session;
        AddChild(session);
        // Started fires after the session is in the tree, and UpdateView runs after listeners have
        // seen it.
        _sessionStarted?.Invoke(session);
        UpdateView();
    }

    private void StartSession(Session session, SessionRegistrySlot registry)
    {
        // A server session already in this registry is cleared first.
        if (registry.Current is not null)
        {
            ClearSession(registry.Current, registry);
        }

        if (session.Services.PacketRouter.GetParent() is null)
        {
            session.AddChild(session.Services.PacketRouter);
        }

        // A tiny SubViewport with its own World3D and rendering disabled keeps the server's 3D
        // nodes out of the client's world and stops them from being drawn.
        var viewport = new SubViewport
        {
            Name = "ListenServerViewport",
            Size = new Vector2I(2, 2),
            OwnWorld3D = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled
        };
        _listenServerViewport = viewport;
        AddChild(viewport);
        viewport.AddChild(session);
        // The registry is set only after the session is in the tree.
        registry.SetCurrent(session);
    }

    private void ClearCurrentSession()
    {
        var session = _currentSession;
        if (session is null)
        {
            return;
        }

        // The field is cleared before Ended fires, so handlers reading Current see null.
        _currentSession = null;
        _sessionEnded?.Invoke();
        // IsInstanceValid skips sessions that are already freed.
        if (GodotObject.IsInstanceValid(session))
        {
            session.QueueFree();
        }
    }

    private void ClearHostedServer()
    {
        var session = _listenServerSession;
        var registry = _listenServerRegistry;
        var viewport = _listenServerViewport;
        // All fields are cleared before any teardown call, so a nested call finds nothing left to
        // clear. Dropping the loopback network stops _Process from pumping it.
        _listenServerSession = null;
        _listenServerRegistry = null;
        _listenServerViewport = null;
        _loopbackNetwork = null;

        session?.Services.Transport.Disconnect();
        if (session is not null && registry is not null)
        {
            registry.ClearCurrent(session);
        }

        // Freeing the viewport also frees the session inside it; the session is freed directly
        // only when there is no viewport.
        if (viewport is not null && GodotObject.IsInstanceValid(viewport))
        {
            viewport.QueueFree();
        }
        else if (session is not null && GodotObject.IsInstanceValid(session))
        {
            session.QueueFree();
        }
    }

    private static void ClearSession(Session session, SessionRegistrySlot registry)
    {
        // ClearCurrent ignores a session that is no longer current, but the session is freed
        // either way.
        registry.ClearCurrent(session);
        if (GodotObject.IsInstanceValid(session))
        {
            session.QueueFree();
        }
    }

    private static void PollManualTransport(INetTransport? transport)
    {
        // Only transports that implement IManualNetTransport are polled; a null transport fails
        // the type test and is skipped.
        if (transport is IManualNetTransport manualTransport)
        {
            manualTransport.Poll();
        }
    }

    private void RegisterSteamConsoleCommands()
    {
        // Without a console service, no commands are registered.
        var console = ConsoleService.Instance;
        if (console == null)
        {
            return;
        }

        // All three commands are registered with this node as owner and are LocalOnly; _ExitTree
        // unregisters them by owner.
        console.Commands.Register(this, new DelegateConsoleCommand(
            "steam_status",
            "Prints Steam client, lobby, app id, and relay transport status.",
            (_, args) => args.Length == 0
                ? ConsoleCommandResult.Ok(BuildSteamStatusLines())
                : ConsoleCommandResult.Fail("usage: steam_status"),
            ConsoleCommandFlags.LocalOnly));

        console.Commands.Register(this, new DelegateConsoleCommand(
            "steam_invite",
            "Opens the Steam invite overlay for the current lobby.",
            (_, args) => args.Length == 0
                ? _steamLobbyService.OpenInviteOverlay()
                    ? ConsoleCommandResult.Ok("Steam invite overlay requested.")
                    : ConsoleCommandResult.Fail("No active Steam lobby or Steam overlay is unavailable.")
                : ConsoleCommandResult.Fail("usage: steam_invite"),
            ConsoleCommandFlags.LocalOnly));

        console.Commands.Register(this, new DelegateConsoleCommand(
            "steam_join",
            "Joins a Steam lobby by id.",
            (context, args) =>
            {
                // Accepts a numeric lobby id and an optional password. NumberStyles.None rejects
                // signs and spaces, so "-5" gives the usage message.
                if ((args.Length is not 1 and not 2)
                    || !ulong.TryParse(args[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var lobbyId))
                {
                    return ConsoleCommandResult.Fail("usage: steam_join <lobbyId> [password]");
                }

                var lobbyPassword = args.Length == 2 ? args[1] : string.Empty;
                // The join runs in the background; the Ok reply only reports that it started.
                _ = BeginSteamLobbyJoinAsync(lobbyId, _steamRuntime.LocalPersonaName, lobbyPassword);
                return ConsoleCommandResult.Ok($"Joining Steam lobby {lobbyId}...");
            },
            ConsoleCommandFlags.LocalOnly));
    }

    private string[] BuildSteamStatusLines()
    {
        var lines = new List<string>
        {
            $"Steam enabled={_steamRuntime.IsEnabled} available={_steamRuntime.IsAvailable} appId={_bootstrap.SteamAppId} debugNet={_bootstrap.SteamNetworkDebug}",
            $"Steam user id={_steamRuntime.LocalSteamId} name='{_steamRuntime.LocalPersonaName}' relayStatus={_steamRuntime.RelayStatus}",
            $"Transport={_transport.GetType().Name} active={_transport.IsActive} server={_transport.IsServer} peers={_transport.ConnectedPeerIds.Count}"
        };

        // The hosted transport line appears only while a listen server is running.
        var hostedTransport = _listenServerSession?.Services.Transport;
        if (hostedTransport is not null)
        {
            lines.Add($"Hosted transport={hostedTransport.GetType().Name} active={hostedTransport.IsActive} peers={hostedTransport.ConnectedPeerIds.Count}");
        }

        var lobby = _steamLobbyService.CurrentLobby;
        if (lobby is not null)
        {
            lines.Add($"Lobby id={lobby.LobbyId} owner={lobby.OwnerSteamId} members={lobby.MemberCount}");
            foreach (var entry in lobby.Metadata)
            {
                lines.Add($"  {entry.Key}={entry.Value}");
            }
        }
        else
        {
            lines.Add("Lobby: none");
        }

        if (_steamAppIdSetupReport != null)
        {
            lines.AddRange(_steamAppIdSetupReport.ToConsoleLines());
        }

        return lines.ToArray();
    }

    private void ConfigureAutoloadServices()
    {
        // Points the app bus at the current _transport; called again on each attach, so the app
        // bus follows the active client transport.
        _packetBus.Configure(_transport);
        _appPacketRouter.Configure(_packetBus);
        UiScaleService.Instance?.Configure(SettingsService.Instance);
    }

    private void AttachClientTransport(INetTransport transport)
    {
        // The old transport's handlers are removed before the new ones are added, so reattaching
        // the same transport does not double them.
        if (_transport != null)
        {
            _transport.ConnectedToServer -= OnClientConnected;
            _transport.DisconnectedFromServer -= OnClientDisconnected;
        }

        _transport = transport;
        _transport.ConnectedToServer += OnClientConnected;
        _transport.DisconnectedFromServer += OnClientDisconnected;
        ConfigureAutoloadServices();
    }

    private void ResolveAutoloadServices()
    {
        _bootstrap = AppBootstrap.Instance;
        _transport = NetTransport.Instance;
        _packetBus = PacketBus.Instance;
        _appPacketRouter = PacketRouter.Instance;
        _networkTick = NetworkTickService.Instance;
        _snapshot = SnapshotService.Instance;
        _matchRuntime = new AutoloadMatchRuntime(this, ConsoleService.Instance, SettingsService.Instance);
        // Steam implementations or stubs are chosen once from SteamEnabled and are never swapped
        // later.
        _steamRuntime = _bootstrap.SteamEnabled
            ? new FacepunchSteamRuntime()
            : NoSteamRuntime.Instance;
        _steamLobbyService = _bootstrap.SteamEnabled
            ? new FacepunchSteamLobbyService(_steamRuntime)
            : NoSteamLobbyService.Instance;
        _steamAuthService = _bootstrap.SteamEnabled
            ? new FacepunchSteamAuthService(_steamRuntime)
            : NoSteamAuthService.Instance;
        // Invites accepted through Steam start a lobby join; _ExitTree removes this handler.
        _steamLobbyService.LobbyJoinRequested += OnSteamLobbyJoinRequested;
        _toastService = ToastService.Instance;
    }

    private void OnToastNotification(ToastNotificationPacket packet)
    {
        // The position byte is mapped through ToToastPosition; the other fields are passed through
        // unchanged.
        _toastService?.Show(new ToastRequest
        {
            Title = packet.Title,
            Message = packet.Message,
            DurationSeconds = packet.DurationSeconds,
            Position = ToToastPosition(packet.Position),
            IconPath = packet.IconPath
        });
    }

    /// <summary>
    /// Zero and any value not listed map to BottomLeft.
    /// </summary>
    private static ToastPosition ToToastPosition(byte position) => position switch
    {
        1 => ToastPosition.BottomRight,
        2 => ToastPosition.TopLeft,
        3 => ToastPosition.TopRight,
        4 => ToastPosition.BottomCenter,
        5 => ToastPosition.TopCenter,
        _ => ToastPosition.BottomLeft
    };

    private void InitializeSteam()
    {
        // Only logs the reason; Initialize below still runs with the enabled flag set to false.
        if (!_bootstrap.SteamEnabled)
        {
            Log.Info("Steam", "Steam disabled (" + DescribeSteamDisabledReason() + ")");
        }

        if (_bootstrap.SteamEnabled && _bootstrap.EnsureSteamAppIdFile)
        {
            // The app id files are checked only when Steam is enabled and the bootstrap asks for
            // it; the report is kept for steam_status.
            _steamAppIdSetupReport = SteamDevEnvironment.EnsureAppIdFiles(_bootstrap.SteamAppId);
            foreach (var line in _steamAppIdSetupReport.ToConsoleLines())
            {
                Log.Info("Steam", line);
            }
        }

        _steamRuntime.Initialize(new SteamRuntimeOptions(
            _bootstrap.SteamEnabled,
            _bootstrap.SteamAppId,
            _bootstrap.Mode == AppMode.Server,
            _bootstrap.SteamNetworkDebug));
        // Lobby and auth callbacks are subscribed only when the runtime reports Steam as
        // available.
        if (_steamRuntime.IsAvailable && _steamLobbyService is FacepunchSteamLobbyService steamLobby)
        {
            steamLobby.SubscribeCallbacks();
        }

        if (_steamRuntime.IsAvailable)
        {
            _steamAuthService.SubscribeCallbacks();
        }
    }

    private string DescribeSteamDisabledReason()
    {
        // Checks run in a fixed order and the first match wins, ending with a generic reason.
        if (_bootstrap.NoSteam)
        {
            return "--no-steam";
        }

        if (_bootstrap.Mode == AppMode.Server)
        {
            return "server mode";
        }

        if (DisplayServer.GetName() == "headless")
        {
            return "headless display";
        }

        return "bootstrap disabled";
    }

    private IReadOnlyDictionary<string, string> CreateSteamLobbyMetadata()
    {
        // These keys are read back by TryCreateSteamRelayConnectionTarget, TryGetLobbyHostSteamId
        // and the server name and description fallbacks.
        return new Dictionary<string, string>
        {
            ["transport"] = "steam_relay",
            ["host_steam_id"] = _steamRuntime.LocalSteamId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["virtual_port"] = NetworkTransportDefaults.SteamRelayVirtualPort.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["server_name"] = _bootstrap.ServerName,
            ["server_description"] = _bootstrap.ServerDescription
        };
    }

    private static bool TryCreateSteamRelayConnectionTarget(
        SteamLobbySession lobby,
        out SteamRelayConnectionTarget target,
        out string error)
    {
        target = new SteamRelayConnectionTarget(0, NetworkTransportDefaults.SteamRelayVirtualPort);
        error = string.Empty;
        // The lobby must say "steam_relay" exactly, with case significant.
        if (!lobby.Metadata.TryGetValue("transport", out var transportName)
            || transportName != "steam_relay")
        {
            error = "Lobby does not advertise Steam relay transport";
            return false;
        }

        if (!lobby.Metadata.TryGetValue("host_steam_id", out var hostSteamIdText)
            || !ulong.TryParse(hostSteamIdText, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var hostSteamId)
            || hostSteamId == 0)
        {
            error = "Lobby is missing a valid Steam host";
            return false;
        }

        var virtualPort = NetworkTransportDefaults.SteamRelayVirtualPort;
        // virtual_port is optional and defaults to the relay port, but when present it must parse
        // as a positive integer; "0" fails, and "-1" fails NumberStyles.None.
        if (lobby.Metadata.TryGetValue("virtual_port", out var virtualPortText)
            && (!int.TryParse(virtualPortText, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out virtualPort)
                || virtualPort <= 0))
        {
            error = "Lobby has an invalid Steam virtual port";
            return false;
        }

        // On failure, target is left holding a zero Steam id.
        target = new SteamRelayConnectionTarget(hostSteamId, virtualPort);
        return true;
    }

    private void OnSteamLobbyJoinRequested(ulong lobbyId)
    {
        // Runs the same join path as the menu, with the persona name and no password.
        _ = BeginSteamLobbyJoinAsync(lobbyId, _steamRuntime.LocalPersonaName);
    }

    private void SetJoinState(ClientJoinState state, string statusText)
    {
        _joinState = state;
        _joinStatusText = statusText;
        // The timestamp is refreshed even when moving to Idle, and the event fires on every call,
        // including calls that do not change the state.
        _joinStateStartedAtMs = Time.GetTicksMsec();
        ClientJoinStateChanged?.Invoke();
    }

    private enum ClientJoinState
    {
        Idle,
        Connecting,
        Handshaking
    }

    /// <summary>
    /// A per-listen-server registry. ClearCurrent ignores a session that is not current, so
    /// clearing an old session after a new one is set does not end the new one.
    /// </summary>
    private sealed class SessionRegistrySlot : ISessionRegistry
    {
        public Session? Current { get; private set; }

        public event Action<Session>? Started;

        public event Action? Ended;

        public void SetCurrent(Session session)
        {
            Current = session;
            Started?.Invoke(session);
        }

        public void ClearCurrent(Session session)
        {
            if (!ReferenceEquals(Current, session))
            {
                return;
            }

            Current = null;
            Ended?.Invoke();
        }
    }
}
