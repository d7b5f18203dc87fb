// Stand-in for the Godot engine's C# API: ENetConnection, ENetPacketPeer and PacketPeer, handed on
// to LiteNetLib (real UDP, IPv4). Events are queued by LiteNetLib's listener during PollEvents and
// handed out one per Service() call, as ENet's host service does.
using System.Net;
using System.Net.Sockets;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Godot;

/// <summary>A peer that hands whole packets in and out.</summary>
public partial class PacketPeer : RefCounted {
	private protected readonly Queue<byte[]> Packets = new();

	public byte[] GetPacket() => Packets.Count > 0 ? Packets.Dequeue() : System.Array.Empty<byte>();
}

/// <summary>One UDP host (server or client) with its peers.</summary>
public partial class ENetConnection : RefCounted {
	public enum EventType : long { Error = -1, None = 0, Connect = 1, Disconnect = 2, Receive = 3 }

	/// <summary>Sent by a connecting client; a server accepts any request while it has room.</summary>
	internal const string ConnectionKey = "godot-enet";
	internal const int MaxChannels = 64;

	private readonly record struct PendingEvent(EventType Type, ENetPacketPeer? Peer, int Data, int Channel, byte[]? Packet);

	private NetManager? _manager;
	private EventBasedNetListener? _listener;
	private int _maxPeers;
	private readonly Queue<PendingEvent> _events = new();
	// One stand-in object per LiteNetLib peer, by reference (NetPeer compares equal by endpoint).
	private readonly Dictionary<NetPeer, ENetPacketPeer> _peers = new(ReferenceEqualityComparer.Instance);
	private readonly Dictionary<NetPeer, int> _requestData = new(ReferenceEqualityComparer.Instance);

	internal NetManager? Manager => _manager;

	// LiteNetLib's own log (stack traces on a failed bind) is not Godot's output; a failed bind is
	// reported as Godot does, with one error line.
	static ENetConnection() => NetDebug.Logger ??= new QuietLogger();

	private sealed class QuietLogger : INetLogger {
		public void WriteNet(NetLogLevel level, string str, params object[] args) { }
	}

	public Error CreateHostBound(string bindAddress, int port, int maxPeers = 32, int maxChannels = 0, int inBandwidth = 0, int outBandwidth = 0) {
		if (port < 0 || port > 65535) return Error.InvalidParameter;
		IPAddress address;
		if (bindAddress == "*") address = IPAddress.Any;
		else if (!IPAddress.TryParse(bindAddress, out address!)) return Error.InvalidParameter;
		if (address.AddressFamily == AddressFamily.InterNetworkV6) {
			if (!address.Equals(IPAddress.IPv6Any)) return Error.InvalidParameter;
			address = IPAddress.Any;
		}
		return Create(address, port, maxPeers, maxChannels, inBandwidth, outBandwidth);
	}

	public Error CreateHost(int maxPeers = 32, int maxChannels = 0, int inBandwidth = 0, int outBandwidth = 0) =>
		Create(IPAddress.Any, 0, maxPeers, maxChannels, inBandwidth, outBandwidth);

	private Error Create(IPAddress address, int port, int maxPeers, int maxChannels, int inBandwidth, int outBandwidth) {
		if (_manager != null) return Error.AlreadyInUse;
		if (maxChannels < 0 || maxChannels > 255 || inBandwidth < 0 || outBandwidth < 0) return Error.InvalidParameter;
		var listener = new EventBasedNetListener();
		var manager = new NetManager(listener) {
			UnconnectedMessagesEnabled = false,
			UpdateTime = 5,
			EnableStatistics = true,
			IPv6Enabled = false,
			ChannelsCount = (byte)(maxChannels == 0 ? MaxChannels : Math.Min(maxChannels, MaxChannels)),
		};
		listener.ConnectionRequestEvent += OnConnectionRequest;
		listener.PeerConnectedEvent += OnPeerConnected;
		listener.PeerDisconnectedEvent += OnPeerDisconnected;
		listener.NetworkReceiveEvent += OnNetworkReceive;
		listener.NetworkLatencyUpdateEvent += (peer, latency) => {
			if (_peers.TryGetValue(peer, out var p)) p.LastRoundTripMs = latency * 2;
		};
		listener.NetworkErrorEvent += OnNetworkError;
		bool started;
		try { started = manager.Start(address, IPAddress.IPv6Any, port); }
		catch (SocketException) { started = false; }
		if (!started) {
			manager.Stop(false);
			GD.PushError($"Couldn't create an ENet host on {address}:{port}.");
			return Error.CantCreate;
		}
		_manager = manager;
		_listener = listener;
		_maxPeers = Math.Max(0, maxPeers);
		return Error.Ok;
	}

	public ENetPacketPeer? ConnectToHost(string address, int port, int channels = 0, int data = 0) {
		if (_manager == null || port < 1 || port > 65535 || LivePeerCount() >= _maxPeers) return null;
		var ip = ResolveIPv4(address);
		if (ip == null) return null;
		var writer = NetDataWriter.FromString(ConnectionKey);
		writer.Put(data);
		var netPeer = _manager.Connect(new IPEndPoint(ip, port), writer);
		if (netPeer == null) return null;
		return PeerFor(netPeer);
	}

	private static IPAddress? ResolveIPv4(string address) {
		if (IPAddress.TryParse(address, out var ip)) return ip.AddressFamily == AddressFamily.InterNetwork ? ip : null;
		try { return Dns.GetHostAddresses(address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork); }
		catch (SocketException) { return null; }
		catch (ArgumentException) { return null; }
	}

	/// <summary>Runs LiteNetLib's events, waiting up to <paramref name="timeout"/> ms for one; returns
	/// [EventType, ENetPacketPeer, data, channel].</summary>
	public Collections.Array Service(int timeout = 0) {
		if (_manager == null) return EventArray(EventType.None, null, 0, 0);
		var deadline = Environment.TickCount64 + Math.Max(0, timeout);
		while (true) {
			foreach (var peer in _peers.Values.ToList()) peer.UpdateDisconnectLater();
			_manager.PollEvents();
			while (_events.Count > 0) {
				var evt = _events.Dequeue();
				// Events of a peer reset with PeerDisconnectNow are dropped, as ENet resets the peer.
				if (evt.Peer != null && evt.Peer.WasReset) continue;
				switch (evt.Type) {
					case EventType.Receive:
						evt.Peer!.QueuePacket(evt.Packet!);
						break;
					case EventType.Disconnect:
						evt.Peer!.MarkDisconnected();
						_peers.Remove(evt.Peer.NetPeer);
						break;
				}
				return EventArray(evt.Type, evt.Peer, evt.Data, evt.Channel);
			}
			if (Environment.TickCount64 >= deadline) return EventArray(EventType.None, null, 0, 0);
			System.Threading.Thread.Sleep(1);
		}
	}

	private static Collections.Array EventArray(EventType type, ENetPacketPeer? peer, int data, int channel) =>
		new() { (int)type, peer, data, channel };

	public void Flush() {
		if (_manager == null) return;
		foreach (var peer in _peers.Values.ToList()) peer.UpdateDisconnectLater();
		// LiteNetLib sends from its logic thread: wake it and give it a moment to send what is queued.
		_manager.TriggerUpdate();
		System.Threading.Thread.Sleep(2);
	}

	/// <summary>Closes the socket at once; every peer is reset (no disconnect is sent, as ENet's host
	/// destroy), so remotes not told with PeerDisconnect see a timeout.</summary>
	public void Destroy() {
		if (_manager == null) return;
		foreach (var peer in _peers.Values) peer.MarkDisconnected();
		_manager.Stop(false);
		_manager = null;
		_listener = null;
		_peers.Clear();
		_requestData.Clear();
		_events.Clear();
	}

	private int LivePeerCount() => _peers.Values.Count(p => p.GetState() != ENetPacketPeer.PeerState.Disconnected);

	private ENetPacketPeer PeerFor(NetPeer netPeer) {
		if (!_peers.TryGetValue(netPeer, out var peer)) _peers[netPeer] = peer = new ENetPacketPeer(this, netPeer);
		return peer;
	}

	private void OnConnectionRequest(ConnectionRequest request) {
		if (LivePeerCount() >= _maxPeers) {
			request.Reject();
			return;
		}
		var data = 0;
		if (request.Data.TryGetString(out _)) request.Data.TryGetInt(out data);
		var netPeer = request.Accept();
		if (netPeer == null) return;
		_requestData[netPeer] = data;
		PeerFor(netPeer);
	}

	private void OnPeerConnected(NetPeer netPeer) {
		_requestData.Remove(netPeer, out var data);
		_events.Enqueue(new PendingEvent(EventType.Connect, PeerFor(netPeer), data, 0, null));
	}

	private void OnPeerDisconnected(NetPeer netPeer, DisconnectInfo info) {
		if (netPeer == null || !_peers.TryGetValue(netPeer, out var peer)) return;
		if (peer.WasReset) {
			_peers.Remove(netPeer);
			return;
		}
		var data = 0;
		var extra = info.AdditionalData;
		if (extra != null && !extra.IsNull && extra.AvailableBytes >= 4) data = extra.GetInt();
		_events.Enqueue(new PendingEvent(EventType.Disconnect, peer, data, 0, null));
	}

	private void OnNetworkReceive(NetPeer netPeer, NetPacketReader reader, byte channel, DeliveryMethod method) {
		var bytes = reader.GetRemainingBytes();
		reader.Recycle();
		if (_peers.TryGetValue(netPeer, out var peer))
			_events.Enqueue(new PendingEvent(EventType.Receive, peer, 0, channel, bytes));
	}

	private void OnNetworkError(IPEndPoint endPoint, SocketError error) {
		// Per-datagram failures (an unreachable port while connecting, and the like) end in a peer's
		// timeout or disconnect, as with ENet; only other socket errors are reported.
		if (error is SocketError.ConnectionReset or SocketError.ConnectionRefused or SocketError.HostUnreachable
			or SocketError.NetworkUnreachable or SocketError.MessageSize) return;
		_events.Enqueue(new PendingEvent(EventType.Error, null, (int)error, 0, null));
	}
}

/// <summary>A remote peer of an <see cref="ENetConnection"/>.</summary>
public partial class ENetPacketPeer : PacketPeer {
	public const long FlagReliable = 1;
	public const long FlagUnsequenced = 2;

	public enum PeerState : long {
		Disconnected = 0, Connecting = 1, AcknowledgingConnect = 2, ConnectionPending = 3, ConnectionSucceeded = 4,
		Connected = 5, DisconnectLater = 6, Disconnecting = 7, AcknowledgingDisconnect = 8, Zombie = 9,
	}

	public enum PeerStatistic : long { PacketLoss = 0, RoundTripTime = 3, LastRoundTripTime = 5, PacketThrottle = 7 }

	/// <summary>ENet's scale of packet loss (ENET_PEER_PACKET_LOSS_SCALE) and of a full throttle.</summary>
	private const double PacketLossScale = 65536.0;
	private const double ThrottleScale = 32.0;
	private const long PacketLossIntervalMs = 10000;

	private readonly ENetConnection _host;
	private bool _disconnected;
	private bool _disconnectLater;
	private int _disconnectLaterData;
	private long _disconnectLaterSince;
	private long _lossIntervalStart, _lossSent, _lossLost;
	private double _packetLoss;

	internal ENetPacketPeer(ENetConnection host, NetPeer netPeer) {
		_host = host;
		NetPeer = netPeer;
	}

	internal NetPeer NetPeer { get; }
	internal bool WasReset { get; private set; }
	internal int LastRoundTripMs { get; set; }

	internal void QueuePacket(byte[] packet) => Packets.Enqueue(packet);
	internal void MarkDisconnected() {
		_disconnected = true;
		_disconnectLater = false;
	}

	/// <summary>Sends <paramref name="packet"/> on <paramref name="channel"/>: reliable flag →
	/// reliable ordered, unsequenced → unreliable, none → unreliable sequenced.</summary>
	public Error Send(int channel, byte[] packet, int flags) {
		if (_disconnected) return Error.Unconfigured;
		var manager = _host.Manager;
		if (manager == null || channel < 0 || channel >= manager.ChannelsCount) return Error.InvalidParameter;
		if (NetPeer.ConnectionState != ConnectionState.Connected || _disconnectLater) return Error.Failed;
		var method = (flags & FlagReliable) != 0 ? DeliveryMethod.ReliableOrdered
			: (flags & FlagUnsequenced) != 0 ? DeliveryMethod.Unreliable
			: DeliveryMethod.Sequenced;
		// LiteNetLib fragments only reliable sends; ENet sends an oversized unreliable packet as
		// reliable fragments too.
		if (method != DeliveryMethod.ReliableOrdered && packet.Length > NetPeer.GetMaxSinglePacketSize(method))
			method = DeliveryMethod.ReliableOrdered;
		try {
			NetPeer.Send(packet, (byte)channel, method);
		}
		catch (TooBigPacketException) {
			return Error.Failed;
		}
		return Error.Ok;
	}

	/// <summary>Asks the remote to disconnect; both sides then get a Disconnect event.</summary>
	public void PeerDisconnect(int data = 0) {
		if (_disconnected) return;
		_disconnectLater = false;
		NetPeer.Disconnect(BitConverter.GetBytes(data));
	}

	/// <summary>Disconnects once the queued reliable packets are delivered.</summary>
	public void PeerDisconnectLater(int data = 0) {
		if (_disconnected || _disconnectLater || NetPeer.ConnectionState != ConnectionState.Connected) {
			if (!_disconnected && !_disconnectLater) PeerDisconnect(data);
			return;
		}
		_disconnectLater = true;
		_disconnectLaterData = data;
		_disconnectLaterSince = Environment.TickCount64;
		_host.Manager?.TriggerUpdate();
	}

	/// <summary>Sends a disconnect and resets the peer at once: no Disconnect event comes on this side.</summary>
	public void PeerDisconnectNow(int data = 0) {
		if (_disconnected) return;
		WasReset = true;
		MarkDisconnected();
		NetPeer.Disconnect(BitConverter.GetBytes(data));
	}

	internal void UpdateDisconnectLater() {
		if (!_disconnectLater) return;
		var manager = _host.Manager;
		var pending = 0;
		if (manager != null && NetPeer.ConnectionState == ConnectionState.Connected)
			for (var ch = 0; ch < manager.ChannelsCount; ch++)
				pending += NetPeer.GetPacketsCountInReliableQueue((byte)ch, true) + NetPeer.GetPacketsCountInReliableQueue((byte)ch, false);
		var timeout = manager?.DisconnectTimeout ?? 0;
		if (pending > 0 && Environment.TickCount64 - _disconnectLaterSince < timeout) return;
		_disconnectLater = false;
		NetPeer.Disconnect(BitConverter.GetBytes(_disconnectLaterData));
	}

	public PeerState GetState() {
		if (_disconnected) return PeerState.Disconnected;
		if (_disconnectLater) return PeerState.DisconnectLater;
		var state = NetPeer.ConnectionState;
		if ((state & ConnectionState.Outgoing) != 0) return PeerState.Connecting;
		if ((state & ConnectionState.Connected) != 0) return PeerState.Connected;
		if ((state & ConnectionState.ShutdownRequested) != 0) return PeerState.Disconnecting;
		// LiteNetLib has dropped the link; ENet reports the peer as a zombie until its Disconnect
		// event is serviced.
		return PeerState.Zombie;
	}

	/// <summary>Round trips in ms, packet loss scaled by 65536, throttle scaled by 32 (always full).</summary>
	public double GetStatistic(PeerStatistic statistic) {
		switch (statistic) {
			case PeerStatistic.RoundTripTime:
				return NetPeer.RoundTripTime;
			case PeerStatistic.LastRoundTripTime:
				return LastRoundTripMs > 0 ? LastRoundTripMs : NetPeer.RoundTripTime;
			case PeerStatistic.PacketLoss:
				UpdatePacketLoss();
				return _packetLoss * PacketLossScale;
			case PeerStatistic.PacketThrottle:
				return ThrottleScale;
			default:
				return 0.0;
		}
	}

	/// <summary>As ENet, loss is measured over 10-second intervals and smoothed (a quarter of each new
	/// interval's rate), so it reads 0 until the first interval ends; LiteNetLib's counts of lost
	/// and sent datagrams give the rate.</summary>
	private void UpdatePacketLoss() {
		var now = Environment.TickCount64;
		if (_lossIntervalStart == 0) _lossIntervalStart = now;
		if (now - _lossIntervalStart < PacketLossIntervalMs) return;
		var stats = NetPeer.Statistics;
		long sent = stats.PacketsSent - _lossSent, lost = stats.PacketLoss - _lossLost;
		var rate = sent > 0 ? Math.Min(1.0, lost / (double)sent) : 0.0;
		_packetLoss += (rate - _packetLoss) / 4;
		_lossSent = stats.PacketsSent;
		_lossLost = stats.PacketLoss;
		_lossIntervalStart = now;
	}

}
