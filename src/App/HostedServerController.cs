/*
 * Holds one listen-server session at a time, together with the metadata used to describe it.
 * StartListenServerSession wraps a started server transport in a packet bus, router, snapshot
 * service and console bridge, and StartSession places that session under a hidden, non-rendering
 * SubViewport on the owner node and publishes it through a private registry slot. Server name,
 * description, bind address and port fall back to values from the supplied delegates. Clear drops
 * every reference first, then disconnects, unregisters and queues the nodes for freeing.
 */
using ButlersMansion.Core.DebugConsole;
using ButlersMansion.Match;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Snapshot;
using ButlersMansion.Network.Transport;
using ButlersMansion.Sessions;

namespace ButlersMansion.App;

internal sealed class HostedServerController
{
    private readonly Godot.Node _owner;
    private readonly Func<INetTransport, PacketRouter, SnapshotService,
        ISessionRegistry, SessionServices> _createSessionServices;
    private readonly Func<string> _defaultServerName;
    private readonly Func<string> _defaultServerDescription;
    private readonly Func<string> _defaultBindAddress;
    private readonly Func<int> _defaultPort;
    private Session? _session;
    private SessionRegistrySlot? _registry;
    private Godot.SubViewport? _viewport;
    private LoopbackNetwork? _loopbackNetwork;
    private int _port;
    private string _serverName = string.Empty;
    private string _serverDescription = string.Empty;
    private string _bindAddress = string.Empty;

    public Session? Session => _session;
    public Match.Match? Match => _session?.Match;
    public INetTransport? Transport => _session?.Services.Transport;

    public HostedServerController(
        Godot.Node owner,
        Func<INetTransport, PacketRouter, SnapshotService,
            ISessionRegistry, SessionServices> createSessionServices,
        Func<string> defaultServerName,
        Func<string> defaultServerDescription,
        Func<string> defaultBindAddress,
        Func<int> defaultPort)
    {
        _owner = owner;
        _createSessionServices = createSessionServices;
        _defaultServerName = defaultServerName;
        _defaultServerDescription = defaultServerDescription;
        _defaultBindAddress = defaultBindAddress;
        _defaultPort = defaultPort;
    }

    /// <summary>
    /// Fallbacks come from the delegates on each call, but after SetMetadata the stored fields
    /// already hold the fallback of that moment, so later default changes only show once
    /// ClearMetadata has emptied them.
    /// </summary>
    public string ActiveServerName() => Normalize(
        _serverName,
        _defaultServerName());

    public string ActiveServerDescription() => Normalize(
        _serverDescription,
        _defaultServerDescription());

    public string ActiveBindAddress()
    {
        return string.IsNullOrWhiteSpace(_bindAddress)
            ? _defaultBindAddress()
            : _bindAddress;
    }

    public int ActivePort() => _port > 0 ? _port : _defaultPort();

    public void SetMetadata(
        string name,
        string description,
        string bindAddress,
        int port)
    {
        _serverName = Normalize(name, _defaultServerName());
        _serverDescription = Normalize(
            description,
            _defaultServerDescription());
        _bindAddress = string.IsNullOrWhiteSpace(bindAddress)
            ? _defaultBindAddress()
            : bindAddress.Trim();
        // Zero or negative ports are stored as 0, e.g. -5 becomes 0, so ActivePort then returns
        // the default port.
        _port = port > 0 ? port : 0;
    }

    public void ClearMetadata()
    {
        _serverName = string.Empty;
        _serverDescription = string.Empty;
        _bindAddress = string.Empty;
        _port = 0;
    }

    public void SetLoopbackNetwork(LoopbackNetwork network)
    {
        _loopbackNetwork = network;
    }

    public void PumpLoopback()
    {
        _loopbackNetwork?.Pump();
    }

    public void StartListenServerSession(INetTransport serverTransport)
    {
        var serverBus = new PacketBus
        {
            Name = "PacketBus",
            ExposeAsInstance = false
        };
        // Packets go from the transport into the bus and from the bus into the router; the router
        // is added as a child later, by StartSession, not here.
        serverBus.Configure(serverTransport);
        var serverRouter = new PacketRouter
        {
            Name = "PacketRouter",
            ExposeAsInstance = false
        };
        serverRouter.Configure(serverBus);
        var snapshotService = new SnapshotService
        {
            Name = "SnapshotService",
            ExposeAsInstance = false
        };
        var registry = new SessionRegistrySlot();
        var serverSession = new ServerSession
        {
            Name = "ListenServerSession",
            Services = _createSessionServices(
                serverTransport,
                serverRouter,
                snapshotService,
                registry)
        };
        // A transport that is a Godot node with no parent yet is placed under the session so it
        // lives and is freed along with it.
        if (serverTransport is Godot.Node transportNode &&
            transportNode.GetParent() is null)
        {
            serverSession.AddChild(transportNode);
        }
        serverSession.AddChild(serverBus);
        serverSession.AddChild(snapshotService);

        var consoleBridge = new ConsoleNetworkBridge
        {
            Name = "ConsoleNetworkBridge"
        };
        consoleBridge.Configure(
            serverTransport,
            serverRouter,
            ConsoleService.Instance,
            authenticateIncomingClients: true);
        serverSession.AddChild(consoleBridge);

        // The fields are assigned only after StartSession has put the session into the tree and
        // raised Started.
        StartSession(serverSession, registry);
        _session = serverSession;
        _registry = registry;
    }

    public void Clear()
    {
        // Fields are nulled before any teardown call, so code reacting to the disconnect or to the
        // Ended event already sees no hosted session.
        var session = _session;
        var registry = _registry;
        var viewport = _viewport;
        _session = null;
        _registry = null;
        _viewport = null;
        _loopbackNetwork = null;
        ClearMetadata();
        session?.Services.Transport.Disconnect();
        if (session is not null && registry is not null)
        {
            registry.ClearCurrent(session);
        }
        // The session is a child of the viewport, so freeing the viewport frees the session too;
        // the session is freed on its own only when no live viewport exists.
        if (viewport is not null &&
            Godot.GodotObject.IsInstanceValid(viewport))
        {
            viewport.QueueFree();
        }
        else if (session is not null &&
                 Godot.GodotObject.IsInstanceValid(session))
        {
            session.QueueFree();
        }
    }

    private void StartSession(Session session, SessionRegistrySlot registry)
    {
        if (_owner is null)
        {
            throw new InvalidOperationException(
                "A hosted server owner node is required to start sessions.");
        }

        if (registry.Current is not null)
        {
            ClearSession(registry.Current, registry);
        }

        if (session.Services.PacketRouter.GetParent() is null)
        {
            session.AddChild(session.Services.PacketRouter);
        }

        // A 2x2 viewport with its own 3D world and rendering disabled keeps the server's scene
        // apart from the client's world without drawing it.
        var viewport = new Godot.SubViewport
        {
            Name = "ListenServerViewport",
            Size = new Godot.Vector2I(2, 2),
            OwnWorld3D = true,
            RenderTargetUpdateMode = Godot.SubViewport.UpdateMode.Disabled
        };
        _viewport = viewport;
        // The viewport enters the owner's tree before the session is added to it, and Started
        // fires only once the session is in place.
        _owner.AddChild(viewport);
        viewport.AddChild(session);
        registry.SetCurrent(session);
    }

    private static void ClearSession(Session session, SessionRegistrySlot registry)
    {
        registry.ClearCurrent(session);
        if (Godot.GodotObject.IsInstanceValid(session))
        {
            session.QueueFree();
        }
    }

    /// <summary>
    /// Null becomes empty and surrounding whitespace is trimmed; e.g. "  Mansion " gives "Mansion",
    /// and "   " gives the fallback.
    /// </summary>
    private static string Normalize(string value, string fallback)
    {
        var normalized = (value ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(normalized) ? fallback : normalized;
    }

    /// <summary>
    /// Single-slot registry handed to the session services; its Started and Ended events report
    /// when the current session is set or cleared.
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
            // A session that is no longer current cannot clear its successor, and Ended fires only
            // when the slot actually becomes empty.
            if (!ReferenceEquals(Current, session))
            {
                return;
            }
            Current = null;
            Ended?.Invoke();
        }
    }
}
