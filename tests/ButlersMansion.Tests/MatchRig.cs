using ButlersMansion.Core.Settings;
using ButlersMansion.Match;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Roles;
using ButlersMansion.Match.Scenes;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Network.Snapshot;
using ButlersMansion.Network.Tick;
using ButlersMansion.Network.Transport;
using ButlersMansion.Platform.Steam;
using ButlersMansion.Sessions;
using ButlersMansion.UI.Scaling;
using Godot;

namespace ButlersMansion.Tests;

/// <summary>
/// A dedicated server and clients on 127.0.0.1 in one tree, each peer built as AppRoot builds a
/// session (transport, bus, router, tick, snapshot, session) inside its own viewport and 3D world,
/// as the listen host keeps its server apart.
/// </summary>
internal sealed class MatchRig : IDisposable {
	public SceneTree Tree { get; }
	public Peer Server { get; }
	public List<Peer> Clients { get; } = new();
	public int Port { get; }
	/// <summary>The runtime context's player cap on every peer (the server's transport takes 8).</summary>
	public int MaxPlayers { get; } = 8;
	private bool _ownsTree = true;

	private MatchRig(SceneTree tree, int port, string password, int maxPlayers) {
		Tree = tree;
		Port = port;
		MaxPlayers = maxPlayers;
		Server = new Peer(this, "Server", server: true, password);
	}

	private MatchRig(SceneTree hostTree, int port, bool withServer) {
		Tree = hostTree;
		Port = port;
		_ownsTree = false;
		Server = withServer ? new Peer(this, "Server", server: true, string.Empty) : null!;
	}

	/// <summary>A rig in a tree a GameHost built: its own server on a free port, or none (withServer
	/// false: clients of the server the host runs on that port). Dispose frees only the rig's peers.</summary>
	public static MatchRig In(SceneTree hostTree, bool withServer, int port = 0) =>
		new(hostTree, withServer ? Waiting.FreeUdpPort() : port, withServer);

	/// <summary>Starts the server and joins one client per name; returns once every roster is full.</summary>
	public static MatchRig Start(params string[] names) => StartWithPassword(string.Empty, names);

	public static MatchRig StartWithPassword(string password, params string[] names) => Start(password, 8, names);

	public static MatchRig StartCapped(int maxPlayers, params string[] names) => Start(string.Empty, maxPlayers, names);

	private static MatchRig Start(string password, int maxPlayers, string[] names) {
		var rig = new MatchRig(TestSetup.NewTree(), Waiting.FreeUdpPort(), password, maxPlayers);
		foreach (var name in names) rig.Join(name, password);
		rig.Until(() => rig.Clients.All(c => c.Match?.Players.Players.Count == names.Length));
		return rig;
	}

	public Peer Join(string name, string password = "") {
		var client = Connect(name);
		client.StartSession(name, password);
		Until(() => client.Match is not null && Server.Match.Players.Find(client.PeerId) is not null);
		return client;
	}

	/// <summary>A dedicated server added to an existing tree (e.g. a GameHost client's), with no clients yet.</summary>
	public static MatchRig ServerIn(SceneTree tree, string password = "") => new(tree, Waiting.FreeUdpPort(), password, 8) { _ownsTree = false };

	/// <summary>A connected client that has not sent its handshake yet.</summary>
	public Peer Connect(string name) {
		var client = new Peer(this, name, server: false, string.Empty);
		Clients.Add(client);
		Until(() => client.Connected);
		return client;
	}

	public void Step(int frames = 1) {
		for (int i = 0; i < frames; i++) {
			Tree.Step(Host.GameHost.FrameSeconds);
			System.Threading.Thread.Sleep(1);
		}
	}

	public void Until(Func<bool> condition, double timeoutSeconds = 20) => Tree.StepUntil(condition, timeoutSeconds);

	/// <summary>Everyone ready, the countdown, the mansion, RoleReveal, then the leader's advance to Action.</summary>
	public void StartRound() {
		foreach (var client in Clients) client.Send(new SetReadyPacket { IsReady = true });
		Until(() => Clients.All(c => c.Match.PhaseMachine.Current?.Id == MatchPhase.RoleReveal
			&& c.Match.SceneDirector.CurrentSceneId == MatchSceneId.Mansion && c.Match.Players.MyRole != Role.Unassigned), 40);
		Leader.Send(new AdvancePhaseRequestPacket());
		Until(() => Clients.All(c => c.Match.PhaseMachine.Current?.Id == MatchPhase.Action));
	}

	public Peer Leader => Clients.First(c => c.PeerId == Server.Match.Players.LeaderPeerId);
	public Peer Murderer => Clients.First(c => c.Match.Players.MyRole == Role.Murderer);
	public IEnumerable<Peer> Innocents => Clients.Where(c => c.Match.Players.MyRole == Role.Innocent);

	public void Dispose() {
		var nodes = _ownsTree ? Tree.Root.GetChildren().ToList()
			: Clients.Select(c => c.Viewport).Append(Server?.Viewport).OfType<Node>().ToList();
		foreach (var node in nodes) if (GodotObject.IsInstanceValid(node)) node.Free();
		SceneTree.FlushDeletes();
	}

	internal sealed class Peer : ISessionAppCallbacks, ISessionRegistry, IMatchServicesFactory, IMatchClientRuntime, IMatchUiRuntime {
		private readonly MatchRig _rig;
		private readonly SessionServices _services;
		private readonly Dictionary<Type, List<object>> _received = new();

		public Peer(MatchRig rig, string name, bool server, string password) {
			_rig = rig;
			Name = name;
			LobbyPassword = password;
			Viewport = new SubViewport { Name = name, OwnWorld3D = true };
			rig.Tree.Root.AddChild(Viewport);
			Transport = new NetTransport { Name = "Transport", ExposeAsInstance = false };
			Viewport.AddChild(Transport);
			var bus = new PacketBus { Name = "PacketBus", ExposeAsInstance = false };
			Viewport.AddChild(bus);
			bus.Configure(Transport);
			Router = new PacketRouter { Name = "PacketRouter", ExposeAsInstance = false };
			Viewport.AddChild(Router);
			Router.Configure(bus);
			Tick = new NetworkTickService { Name = "NetworkTick" };
			Viewport.AddChild(Tick);
			Snapshot = new SnapshotService { Name = "SnapshotService", ExposeAsInstance = false };
			Viewport.AddChild(Snapshot);
			Snapshot.Configure(Router, Transport, this);
			_services = new SessionServices(Transport, Router, this, NoSteamAuthService.Instance, this);
			Transport.ConnectedToServer += () => Connected = true;
			Transport.DisconnectedFromServer += () => Connected = false;
			if (server) {
				Assert.Equal(Error.Ok, Transport.StartServer(new IpListenTarget("127.0.0.1", rig.Port), 8));
				Begin(new ServerSession { Name = "ServerSession", Services = _services });
			} else {
				Assert.Equal(Error.Ok, Transport.StartClient(new IpConnectionTarget("127.0.0.1", rig.Port)));
			}
		}

		public string Name { get; }
		public string LobbyPassword { get; }
		public SubViewport Viewport { get; }
		public NetTransport Transport { get; }
		public PacketRouter Router { get; }
		public NetworkTickService Tick { get; }
		public SnapshotService Snapshot { get; }
		public Session? Session { get; private set; }
		public Match.Match Match => Session?.Match!;
		public int PeerId => Session?.MyPeerId ?? -1;
		public bool Connected { get; private set; }
		public string? LastError { get; private set; }
		public string? AcceptedServerName { get; private set; }

		/// <summary>Sends the handshake by starting the client session, as AppRoot does once connected.</summary>
		public void StartSession(string displayName, string password = "") =>
			Begin(new ClientSession { Name = "ClientSession", Services = _services, DisplayName = displayName, LobbyPassword = password });

		private void Begin(Session session) {
			Session = session;
			Viewport.AddChild(session);
			Started?.Invoke(session);
		}

		public void Send(IPacket packet) => Transport.SendPacketToServer(packet);

		/// <summary>Packets of that type this client receives from now on.</summary>
		public List<T> Record<T>() where T : class, IPacket {
			var list = new List<T>();
			Router.OnClient<T>(this, list.Add);
			return list;
		}

		public void Leave() {
			Session?.QueueFree();
			Transport.Disconnect();
			Ended?.Invoke();
		}

		// ISessionAppCallbacks
		public void MarkHandshakeAccepted(string serverName, string serverDescription) => AcceptedServerName = serverName;
		public void SetLastError(string message) => LastError = message;

		// ISessionRegistry
		Session? ISessionRegistry.Current => Session;
		public event Action<Session>? Started;
		public event Action? Ended;

		// IMatchServicesFactory
		public MatchServices Create(int localPeerId) => new(Transport, Router, Tick, Snapshot,
			new MatchRuntimeContext(localPeerId, _rig.MaxPlayers, "Test Manor", "A test server", "127.0.0.1", _rig.Port, LobbyPassword),
			NoSteamAuthService.Instance, this, this);

		// IMatchClientRuntime / IMatchUiRuntime: no console, chat or Steam in these tests.
		public bool IsConsoleOverlayOpen => false;
		public bool IsChatTyping => false;
		public VoiceSettings Voice => VoiceSettings.Default;
		public float GetMouseSensitivity(float fallback) => fallback;
		public string ConnectedAddress => "127.0.0.1";
		public int ConnectedPort => _rig.Port;
		public bool IsSteamLobbyAvailable => false;
		public bool IsSteamOverlayAvailable => false;
		public SteamLobbySession CurrentSteamLobby => null!;
		public IReadOnlyList<SteamLobbyMember> CurrentSteamLobbyMembers => Array.Empty<SteamLobbyMember>();
		public Task<SteamLobbyAvatarImage> LoadSteamLobbyAvatarAsync(ulong steamId) => Task.FromResult<SteamLobbyAvatarImage>(null!);
		public bool OpenSteamInviteOverlay() => false;
		public void RequestLeaveSession() => Leave();
		public IUiScaleService? UiScale => null;
		public event Action? SteamLobbyChanged;
	}
}
