/*
 * Runs game networking over Steam relay sockets, as either a listening server or a single client,
 * and reports results with Godot `Error` codes and `RawSendResult` values. Poll pulls up to 256
 * messages from whichever manager is active. The two nested manager subclasses forward
 * connection-state changes and messages into the Handle methods, which update shared peer
 * bookkeeping and raise the public events. The server hands out integer peer ids from a pool,
 * keeps maps in both directions between peer ids and Steam connections, and tracks which peers
 * have finished connecting. While a close is in progress, callbacks are ignored until all state
 * has been cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ButlersMansion.Core.Logging;
using Godot;
using Steamworks;
using Steamworks.Data;

namespace ButlersMansion.Network.Transport;

public sealed class SteamNetTransport : INetTransport, IManualNetTransport, ISteamAuthenticatedTransport
{
	/// <summary>
	/// Message budget handed to each manager's Receive on every Poll call.
	/// </summary>
	private const int MaxMessagesPerPoll = 256;
	/// <summary>
	/// Each of the three trace counters logs only its first 8 packets, until ClearConnectionState
	/// resets them.
	/// </summary>
	private const int PacketTraceLimit = 8;

	/// <summary>
	/// Server side, peer id to Steam connection. This includes peers that are accepted but not yet
	/// connected.
	/// </summary>
	private readonly Dictionary<int, Connection> _clientPeers = new();
	/// <summary>
	/// Reverse map from Steam connection id to peer id. Callbacks use it to find the peer for a
	/// connection.
	/// </summary>
	private readonly Dictionary<uint, int> _connectionPeerIds = new();
	/// <summary>
	/// Connection ids that reached OnConnected. It keeps PeerConnected from firing twice, and
	/// removal only notifies for ids in this set.
	/// </summary>
	private readonly HashSet<uint> _connectedConnectionIds = new();
	/// <summary>
	/// Peer ids that have fully connected. Sends and broadcasts only reach these.
	/// </summary>
	private readonly HashSet<int> _connectedPeerIds = new();
	/// <summary>
	/// Free peer ids. StartServer fills it so that Pop yields the lowest id first, and removed
	/// peers push their id back.
	/// </summary>
	private readonly Stack<int> _availablePeerIds = new();

	private SteamRelayServerSocketManager? _serverManager;
	private SteamRelayClientConnectionManager? _clientManager;
	private long _incomingBytesTotal;
	private long _outgoingBytesTotal;
	/// <summary>
	/// Set only inside CloseConnection, so callbacks raised while handles are closed do not touch
	/// state or fire events.
	/// </summary>
	private bool _suppressCallbacks;
	private bool _clientConnected;
	private int _packetSendTraceCount;
	private int _serverReceiveTraceCount;
	private int _clientReceiveTraceCount;

	public bool IsServer { get; private set; }
	public bool IsActive => _serverManager != null || _clientManager != null;
	public IReadOnlyCollection<int> ConnectedPeerIds => _connectedPeerIds;

	public event Action<int>? PeerConnected;
	public event Action<int>? PeerDisconnected;
	public event Action<int, byte[]>? ServerPacketReceived;

	public event Action? ConnectedToServer;
	public event Action? DisconnectedFromServer;
	public event Action<byte[]>? ClientPacketReceived;

	/// <summary>
	/// Checks run in this order: wrong target type, already active, non-positive maxPeers, Steam
	/// client not valid. Only then is a relay socket opened.
	/// </summary>
	public Error StartServer(TransportListenTarget target, int maxPeers)
	{
		if (target is not SteamRelayListenTarget relay)
			return Error.Failed;

		if (IsActive)
			return Error.AlreadyExists;

		if (maxPeers <= 0)
			return Error.InvalidParameter;

		if (!SteamClient.IsValid)
		{
			Log.Warn("Network", "Steam relay server unavailable because SteamClient.IsValid is false");
			return Error.Unavailable;
		}

		try
		{
			SteamNetworkingUtils.InitRelayNetworkAccess();
			var manager = SteamNetworkingSockets.CreateRelaySocket<SteamRelayServerSocketManager>(relay.VirtualPort);
			// The manager ignores callbacks until Configure gives it an owner.
			manager.Configure(this);
			_serverManager = manager;
			IsServer = true;

			_availablePeerIds.Clear();
			// With maxPeers = 3 this pushes 3, 2, 1, so the first connecting peer gets id 1, then
			// 2, then 3.
			for (var peerId = maxPeers; peerId >= 1; peerId--)
				_availablePeerIds.Push(peerId);

			var relayStatus = SteamNetworkingUtils.Status;
			Log.Info("Network", $"Steam relay socket listening on virtual port {relay.VirtualPort} (maxPeers={maxPeers})");
			Log.Info("Network", $"Steam relay network status: {relayStatus}");
			return Error.Ok;
		}
		catch (Exception ex)
		{
			// Resets all fields so a failed start leaves the transport inactive.
			ClearConnectionState();
			Log.Error("Network", "Steam relay socket start failed: " + ex.Message);
			return Error.Failed;
		}
	}

	/// <summary>
	/// Connects to the host's Steam id on its virtual port. Success only means the attempt started;
	/// ConnectedToServer fires later, from the manager's OnConnected.
	/// </summary>
	public Error StartClient(ConnectionTarget target)
	{
		if (target is not SteamRelayConnectionTarget relay)
			return Error.Failed;

		if (IsActive)
			return Error.AlreadyExists;

		if (!SteamClient.IsValid)
		{
			Log.Warn("Network", "Steam relay client unavailable because SteamClient.IsValid is false");
			return Error.Unavailable;
		}

		try
		{
			SteamNetworkingUtils.InitRelayNetworkAccess();
			var manager = SteamNetworkingSockets.ConnectRelay<SteamRelayClientConnectionManager>((SteamId)relay.SteamId, relay.VirtualPort);
			manager.Configure(this);
			_clientManager = manager;
			IsServer = false;

			var relayStatus = SteamNetworkingUtils.Status;
			Log.Info("Network", $"Steam relay connecting to {relay.SteamId}:{relay.VirtualPort}");
			Log.Info("Network", $"Steam relay network status: {relayStatus}");
			return Error.Ok;
		}
		catch (Exception ex)
		{
			ClearConnectionState();
			Log.Error("Network", "Steam relay connect failed: " + ex.Message);
			return Error.Failed;
		}
	}

	/// <summary>
	/// Must be called regularly: no messages are read from either manager without it.
	/// </summary>
	public void Poll()
	{
		_serverManager?.Receive(MaxMessagesPerPoll);
		_clientManager?.Receive(MaxMessagesPerPoll);
	}

	public void Disconnect()
	{
		CloseConnection(notify: true);
	}

	/// <summary>
	/// Returns false when not serving or when the id is unknown. The mapping is removed at once, so
	/// a later OnDisconnected for this connection finds nothing. PeerDisconnected fires here only
	/// if the peer had finished connecting.
	/// </summary>
	public bool DisconnectPeer(int peerId, bool deferred = true)
	{
		if (!IsServer || !_clientPeers.TryGetValue(peerId, out var connection))
			return false;

		connection.Close(deferred, 0, "Disconnected by host");
		RemoveServerConnection(connection, notify: true);
		return true;
	}

	/// <summary>
	/// Rejects in this order: not server, payload over the size limit, unknown peer, peer still
	/// connecting.
	/// </summary>
	public RawSendResult TrySendRaw(int peerId, byte[] data, TransportDeliveryMode deliveryMode)
	{
		if (!IsServer)
			return RawSendResult.Failure(RawSendFailureReason.InvalidState, Error.Failed, "TrySendRaw called while not server");

		if (data.Length > NetworkTransportLimits.MaxPacketBytes)
			return RawSendResult.Failure(RawSendFailureReason.Oversized, Error.Failed, $"raw packet is {data.Length} bytes, max is {NetworkTransportLimits.MaxPacketBytes} bytes");

		if (!_clientPeers.TryGetValue(peerId, out var connection))
			return RawSendResult.Failure(RawSendFailureReason.UnknownPeer, Error.Failed, $"unknown peer id {peerId}");

		if (!_connectedPeerIds.Contains(peerId))
			return RawSendResult.Failure(RawSendFailureReason.InvalidState, Error.Failed, $"peer {peerId} is not connected");

		return TrySendToConnection(connection, data, deliveryMode);
	}

	/// <summary>
	/// Sends to a copy of the connected-peer set and keeps the first failure. For example, with 3
	/// peers where the second fails, it returns that failure with attempted 3 and delivered 2. No
	/// peers gives Success(0, 0).
	/// </summary>
	public RawSendResult TryBroadcastRaw(byte[] data, TransportDeliveryMode deliveryMode)
	{
		if (!IsServer)
			return RawSendResult.Failure(RawSendFailureReason.InvalidState, Error.Failed, "TryBroadcastRaw called while not server");

		if (data.Length > NetworkTransportLimits.MaxPacketBytes)
			return RawSendResult.Failure(RawSendFailureReason.Oversized, Error.Failed, $"raw packet is {data.Length} bytes, max is {NetworkTransportLimits.MaxPacketBytes} bytes");

		var attempted = 0;
		var delivered = 0;
		RawSendResult? firstFailure = null;

		foreach (var peerId in _connectedPeerIds.ToArray())
		{
			attempted++;
			var result = TrySendRaw(peerId, data, deliveryMode);

			if (result.Succeeded)
			{
				delivered++;
				continue;
			}

			firstFailure ??= result;
		}

		if (firstFailure == null)
			return RawSendResult.Success(attempted, delivered);

		var failure = firstFailure.Value;
		return RawSendResult.Failure(failure.FailureReason, failure.TransportError, failure.Message, attempted, delivered);
	}

	/// <summary>
	/// Client-only path. It fails with NoServerPeer until OnConnected has set _clientConnected.
	/// </summary>
	public RawSendResult TrySendRawToServer(byte[] data, TransportDeliveryMode deliveryMode)
	{
		if (IsServer)
			return RawSendResult.Failure(RawSendFailureReason.InvalidState, Error.Failed, "TrySendRawToServer called while server");

		if (data.Length > NetworkTransportLimits.MaxPacketBytes)
			return RawSendResult.Failure(RawSendFailureReason.Oversized, Error.Failed, $"raw packet is {data.Length} bytes, max is {NetworkTransportLimits.MaxPacketBytes} bytes");

		if (_clientManager == null || !_clientConnected)
			return RawSendResult.Failure(RawSendFailureReason.NoServerPeer, Error.Failed, "no server peer");

		return TrySendToConnection(_clientManager.Connection, data, deliveryMode);
	}

	/// <summary>
	/// For a server, the peer count includes peers still connecting. For a client it is 1 or 0.
	/// </summary>
	public NetworkDiagnosticsSnapshot GetDiagnosticsSnapshot()
	{
		// This transport tracks no ping, loss or throttle figures, so those are reported as unknown.
		return new NetworkDiagnosticsSnapshot(
			IsActive,
			IsServer,
			IsServer ? _clientPeers.Count : _clientConnected ? 1 : 0,
			_incomingBytesTotal,
			_outgoingBytesTotal,
			null,
			null,
			null,
			null,
			null);
	}

	/// <summary>
	/// Bytes and trace entries are counted only when Steam accepts the message. A failure reports 1
	/// attempted and 0 delivered.
	/// </summary>
	private RawSendResult TrySendToConnection(Connection connection, byte[] data, TransportDeliveryMode deliveryMode)
	{
		var sendType = ToSteamSendType(deliveryMode);
		var result = connection.SendMessage(data, sendType);
		if (result != Result.OK)
		{
			return RawSendResult.Failure(
				RawSendFailureReason.TransportError,
				Error.Failed,
				$"Steam send failed: {result}",
				1,
				0);
		}

		// Only the Reliable mode flushes. Unknown modes also map to reliable sending but are not
		// flushed.
		if (deliveryMode == TransportDeliveryMode.Reliable)
			connection.Flush();

		_outgoingBytesTotal += data.Length;
		TracePacketSend(connection, data.Length, deliveryMode, sendType);
		return RawSendResult.Success(1, 1);
	}

	/// <summary>
	/// The id is reserved and both maps are filled before Accept, so later callbacks for this
	/// connection can find its peer. If Accept fails, the id goes back to the pool without firing
	/// any event.
	/// </summary>
	private void HandleServerConnecting(Connection connection, ConnectionInfo info)
	{
		if (_suppressCallbacks || !IsServer || _serverManager == null)
		{
			connection.Close(false, 0, "Server not accepting connections");
			return;
		}

		if (_availablePeerIds.Count == 0)
		{
			Log.Warn("Network", "No peer IDs available; refusing Steam relay connection");
			connection.Close(false, 0, "Server full");
			return;
		}

		var peerId = _availablePeerIds.Pop();
		_clientPeers[peerId] = connection;
		_connectionPeerIds[connection.Id] = peerId;

		var accept = connection.Accept();
		if (accept != Result.OK)
		{
			Log.Warn("Network", $"Steam relay accept failed: {accept}");
			RemoveServerConnection(connection, notify: false);
			return;
		}

		Log.Info("Network", $"Steam relay peer connecting, assigned id={peerId} ({info.Identity})");
	}

	/// <summary>
	/// Ignores connections that were never mapped and repeat Connected callbacks, so PeerConnected
	/// fires once per connection.
	/// </summary>
	private void HandleServerConnected(Connection connection, ConnectionInfo info)
	{
		if (_suppressCallbacks || !_connectionPeerIds.TryGetValue(connection.Id, out var peerId))
			return;

		if (!_connectedConnectionIds.Add(connection.Id))
			return;

		_connectedPeerIds.Add(peerId);
		Log.Info("Network", $"Steam relay peer connected, id={peerId} ({info.Identity})");
		PeerConnected?.Invoke(peerId);
	}

	/// <summary>
	/// Removing an unknown connection does nothing, for example one already removed by
	/// DisconnectPeer.
	/// </summary>
	private void HandleServerDisconnected(Connection connection, ConnectionInfo info)
	{
		if (_suppressCallbacks)
			return;

		Log.Info("Network", $"Steam relay peer connection ended state={info.State} reason={info.EndReason}");
		RemoveServerConnection(connection, notify: true);
	}

	private void HandleClientConnecting(ConnectionInfo info)
	{
		if (_suppressCallbacks)
			return;

		var relayStatus = SteamNetworkingUtils.Status;
		Log.Info("Network", $"Steam relay client connecting state={info.State} remote={info.Identity} relayStatus={relayStatus}");
	}

	/// <summary>
	/// Bytes are added to the incoming total before the size check, so oversized packets still
	/// count. An oversized packet disconnects only the sending peer.
	/// </summary>
	private void HandleServerMessage(Connection connection, nint data, int size)
	{
		if (_suppressCallbacks || !IsServer || !_connectionPeerIds.TryGetValue(connection.Id, out var peerId))
			return;

		var bytes = CopyPacket(data, size);
		_incomingBytesTotal += bytes.Length;
		if (bytes.Length > NetworkTransportLimits.MaxPacketBytes)
		{
			Log.Warn("Network", $"Dropping oversized Steam relay packet ({bytes.Length} bytes)");
			DisconnectPeer(peerId);
			return;
		}

		TraceServerReceive(peerId, bytes.Length);
		ServerPacketReceived?.Invoke(peerId, bytes);
	}

	private void HandleClientConnected()
	{
		if (_suppressCallbacks || _clientManager == null)
			return;

		_clientConnected = true;
		Log.Info("Network", "Connected to Steam relay server");
		ConnectedToServer?.Invoke();
	}

	/// <summary>
	/// The connection has already ended, so handles are not closed again. Notifying still raises
	/// DisconnectedFromServer.
	/// </summary>
	private void HandleClientDisconnected(ConnectionInfo info)
	{
		if (_suppressCallbacks)
			return;

		_clientConnected = false;
		Log.Info("Network", $"Disconnected from Steam relay server state={info.State} reason={info.EndReason}");
		CloseConnection(notify: true, closeHandles: false);
	}

	/// <summary>
	/// Unlike the server path, an oversized packet here tears down the whole client transport.
	/// </summary>
	private void HandleClientMessage(nint data, int size)
	{
		if (_suppressCallbacks || IsServer || _clientManager == null)
			return;

		var bytes = CopyPacket(data, size);
		_incomingBytesTotal += bytes.Length;
		if (bytes.Length > NetworkTransportLimits.MaxPacketBytes)
		{
			Log.Warn("Network", $"Dropping oversized Steam relay packet ({bytes.Length} bytes)");
			Disconnect();
			return;
		}

		TraceClientReceive(bytes.Length);
		ClientPacketReceived?.Invoke(bytes);
	}

	/// <summary>
	/// Returns the id to the pool whether or not the peer had connected. PeerDisconnected requires
	/// both notify and a prior connect.
	/// </summary>
	private void RemoveServerConnection(Connection connection, bool notify)
	{
		if (!_connectionPeerIds.TryGetValue(connection.Id, out var peerId))
			return;

		_connectionPeerIds.Remove(connection.Id);
		var wasConnected = _connectedConnectionIds.Remove(connection.Id);
		_connectedPeerIds.Remove(peerId);
		_clientPeers.Remove(peerId);
		_availablePeerIds.Push(peerId);

		if (!notify || !wasConnected)
			return;

		Log.Info("Network", $"Steam relay peer disconnected, id={peerId}");
		PeerDisconnected?.Invoke(peerId);
	}

	/// <summary>
	/// Peer ids are captured before clearing so they can still be reported. The events fire after
	/// state is cleared and callbacks are re-enabled, so handlers see an inactive transport.
	/// </summary>
	private void CloseConnection(bool notify, bool closeHandles = true)
	{
		if (!IsActive)
			return;

		var wasServer = IsServer;
		var peerIds = wasServer ? _connectedPeerIds.ToArray() : Array.Empty<int>();

		_suppressCallbacks = true;

		if (closeHandles)
		{
			foreach (var connection in _clientPeers.Values.ToArray())
				connection.Close(false, 0, "Transport closed");

			_serverManager?.Close();
			_clientManager?.Close();
		}

		ClearConnectionState();
		_suppressCallbacks = false;

		if (!notify)
			return;

		if (wasServer)
		{
			foreach (var peerId in peerIds)
				PeerDisconnected?.Invoke(peerId);
		}
		else
		{
			DisconnectedFromServer?.Invoke();
		}
	}

	/// <summary>
	/// Also empties the id pool and the byte and trace counters, so every start begins from zero.
	/// </summary>
	private void ClearConnectionState()
	{
		_serverManager = null;
		_clientManager = null;
		_clientPeers.Clear();
		_connectionPeerIds.Clear();
		_connectedConnectionIds.Clear();
		_connectedPeerIds.Clear();
		_availablePeerIds.Clear();
		_clientConnected = false;
		IsServer = false;
		_incomingBytesTotal = 0;
		_outgoingBytesTotal = 0;
		_packetSendTraceCount = 0;
		_serverReceiveTraceCount = 0;
		_clientReceiveTraceCount = 0;
	}

	/// <summary>
	/// Logs a send only while under the trace limit.
	/// </summary>
	private void TracePacketSend(Connection connection, int size, TransportDeliveryMode deliveryMode, SendType sendType)
	{
		if (_packetSendTraceCount >= PacketTraceLimit)
			return;

		_packetSendTraceCount++;
		Log.Info("Network", $"Steam relay sent {size} byte(s) connection={connection.Id} mode={deliveryMode} sendType={sendType}");
	}

	private void TraceServerReceive(int peerId, int size)
	{
		if (_serverReceiveTraceCount >= PacketTraceLimit)
			return;

		_serverReceiveTraceCount++;
		Log.Info("Network", $"Steam relay server received {size} byte(s) from peer {peerId}");
	}

	private void TraceClientReceive(int size)
	{
		if (_clientReceiveTraceCount >= PacketTraceLimit)
			return;

		_clientReceiveTraceCount++;
		Log.Info("Network", $"Steam relay client received {size} byte(s)");
	}

	/// <summary>
	/// Copies size bytes from the native message buffer into a new managed array, which is what the
	/// packet events receive. A size of 0 gives an empty array.
	/// </summary>
	private static byte[] CopyPacket(nint data, int size)
	{
		var bytes = new byte[size];
		Marshal.Copy(data, bytes, 0, size);
		return bytes;
	}

	/// <summary>
	/// Unsequenced combines NoNagle and NoDelay, and any unlisted mode falls back to Reliable.
	/// </summary>
	private static SendType ToSteamSendType(TransportDeliveryMode deliveryMode)
	{
		return deliveryMode switch
		{
			TransportDeliveryMode.Reliable => SendType.Reliable,
			TransportDeliveryMode.Unsequenced => SendType.NoNagle | SendType.NoDelay,
			TransportDeliveryMode.Unreliable => SendType.Unreliable,
			_ => SendType.Reliable
		};
	}

	/// <summary>
	/// Forwards server socket callbacks to the owning transport. OnConnecting does not call base,
	/// so accepting or refusing is left to HandleServerConnecting.
	/// </summary>
	private sealed class SteamRelayServerSocketManager : SocketManager
	{
		private SteamNetTransport? _owner;

		public void Configure(SteamNetTransport owner)
		{
			_owner = owner;
		}

		public override void OnConnecting(Connection connection, ConnectionInfo info)
		{
			_owner?.HandleServerConnecting(connection, info);
		}

		public override void OnConnected(Connection connection, ConnectionInfo info)
		{
			base.OnConnected(connection, info);
			_owner?.HandleServerConnected(connection, info);
		}

		public override void OnDisconnected(Connection connection, ConnectionInfo info)
		{
			base.OnDisconnected(connection, info);
			_owner?.HandleServerDisconnected(connection, info);
		}

		public override void OnMessage(Connection connection, NetIdentity identity, nint data, int size, long messageNum, long recvTime, int channel)
		{
			_owner?.HandleServerMessage(connection, data, size);
		}
	}

	/// <summary>
	/// Forwards client connection callbacks and messages to the owning transport once Configure has
	/// set it.
	/// </summary>
	private sealed class SteamRelayClientConnectionManager : ConnectionManager
	{
		private SteamNetTransport? _owner;

		public void Configure(SteamNetTransport owner)
		{
			_owner = owner;
		}

		public override void OnConnecting(ConnectionInfo info)
		{
			base.OnConnecting(info);
			_owner?.HandleClientConnecting(info);
		}

		public override void OnConnected(ConnectionInfo info)
		{
			base.OnConnected(info);
			_owner?.HandleClientConnected();
		}

		public override void OnDisconnected(ConnectionInfo info)
		{
			base.OnDisconnected(info);
			_owner?.HandleClientDisconnected(info);
		}

		public override void OnMessage(nint data, int size, long messageNum, long recvTime, int channel)
		{
			_owner?.HandleClientMessage(data, size);
		}
	}
}
