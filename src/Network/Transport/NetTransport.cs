using System;
using System.Collections.Generic;
using Godot;
using ButlersMansion.Core.Logging;

namespace ButlersMansion.Network.Transport;

/// <summary>
/// Neutral ENet transport.
/// Higher layers subscribe to events and call Send* methods.
/// </summary>
public partial class NetTransport : Node, INetTransport
{
    /// <summary>
    /// When true, the transport assigns itself to <see cref="Instance"/>
    /// while it is in the scene tree.
    /// </summary>
    public bool ExposeAsInstance { get; set; } = true;

    /// <summary>
    /// Set in _EnterTree and cleared in _ExitTree only while it still points at this node, so a
    /// node leaving the tree does not null out another transport that replaced it.
    /// </summary>
    public static NetTransport Instance { get; private set; }

    public bool IsServer { get; private set; }

    /// <summary>
    /// A client counts as active from StartClient onward, before the server has accepted it.
    /// </summary>
    public bool IsActive => _connection != null;

    /// <summary>
    /// Live view of the server's peer-id map; it stays empty on a client.
    /// </summary>
    public IReadOnlyCollection<int> ConnectedPeerIds => _clientPeers.Keys;

    /// <summary>
    /// Server events carry the locally assigned peer id (1..maxPeers), not an ENet handle.
    /// </summary>
    public event Action<int> PeerConnected;
    public event Action<int> PeerDisconnected;
    public event Action<int, byte[]> ServerPacketReceived;

    /// <summary>
    /// Client events; DisconnectedFromServer is raised after the transport has already been
    /// cleared.
    /// </summary>
    public event Action ConnectedToServer;
    public event Action DisconnectedFromServer;
    public event Action<byte[]> ClientPacketReceived;

    /// <inheritdoc />
    public override void _EnterTree()
    {
        if (ExposeAsInstance)
        {
            Instance = this;
        }
    }

    /// <inheritdoc />
    public override void _ExitTree()
    {
        // Leaving the tree still tells remote peers but raises no local events, because notify is
        // false.
        CloseConnection(notify: false, sendDisconnect: true);

        if (ExposeAsInstance && Instance == this)
        {
            Instance = null;
        }
    }

    /// <inheritdoc />
    public override void _Process(double delta)
    {
        // Nothing is polled until a start method has created a connection.
        if (_connection == null)
        {
            return;
        }

        PollEvents();
    }

    /// <summary>
    /// Start hosting on the specified port.
    /// </summary>
    public Error StartServer(string bindAddress, int port, int maxPeers)
    {
        // Only one connection at a time, so the caller must Disconnect before starting again.
        if (_connection != null)
        {
            Log.Warn("Network", "StartServer called while already active");
            return Error.AlreadyExists;
        }

        var conn = new ENetConnection();
        var err = conn.CreateHostBound(bindAddress, port, maxPeers, 0);
        if (err != Error.Ok)
        {
            Log.Error("Network", $"Server bind failed on {bindAddress}:{port} — {err}");
            return err;
        }

        _connection = conn;
        IsServer = true;

        // Ids are pushed from maxPeers down to 1, so the stack pops 1 first: with maxPeers=3 the
        // pushes are 3,2,1 and the first three clients get 1, 2, 3. Freed ids go back on top and
        // are handed out again first.
        _availablePeerIds.Clear();
        for (var peerId = maxPeers; peerId >= 1; peerId--)
        {
            _availablePeerIds.Push(peerId);
        }

        Log.Info("Network",
            $"Server listening on {bindAddress}:{port} (maxPeers={maxPeers})");
        return Error.Ok;
    }

    /// <summary>
    /// Start hosting on an ENet/IP target.
    /// </summary>
    public Error StartServer(TransportListenTarget target, int maxPeers)
    {
        // Only IP targets are handled; any other target type is logged and reported as
        // Error.Failed.
        if (target is IpListenTarget ipTarget)
        {
            return StartServer(ipTarget.BindAddress, ipTarget.Port, maxPeers);
        }

        Log.Error("Network", "Unsupported ENet listen target: " + target.GetType().Name);
        return Error.Failed;
    }

    /// <summary>
    /// Connect to a remote address as client.
    /// </summary>
    public Error StartClient(string address, int port)
    {
        if (_connection != null)
        {
            Log.Warn("Network", "StartClient called while already active");
            return Error.AlreadyExists;
        }

        var conn = new ENetConnection();
        // A client host needs one peer slot, for the server.
        var err = conn.CreateHost(1);
        if (err != Error.Ok)
        {
            Log.Error("Network", $"Client host create failed — {err}");
            return err;
        }

        _connection = conn;
        IsServer = false;
        // Connecting finishes later as a Connect event in PollEvents, which raises
        // ConnectedToServer; Error.Ok here only means the attempt was started.
        _serverPeer = conn.ConnectToHost(address, port);

        Log.Info("Network", $"Client connecting to {address}:{port}");
        return Error.Ok;
    }

    /// <summary>
    /// Open an ENet/IP client connection.
    /// </summary>
    public Error StartClient(ConnectionTarget target)
    {
        if (target is IpConnectionTarget ipTarget)
        {
            return StartClient(ipTarget.Address, ipTarget.Port);
        }

        Log.Error("Network", "Unsupported ENet connection target: " + target.GetType().Name);
        return Error.Failed;
    }

    /// <summary>Close the connection (server or client).</summary>
    public void Disconnect()
    {
        // Unlike leaving the tree, this raises PeerDisconnected for each client, or
        // DisconnectedFromServer, after tearing down.
        CloseConnection(notify: true, sendDisconnect: true);
    }

    /// <summary>
    /// Works only on the server and returns false for unknown ids. The id and map entry stay in
    /// place until the Disconnect event arrives in PollEvents. The deferred form waits for the
    /// peer's queued outgoing packets to go out first.
    /// </summary>
    public bool DisconnectPeer(int peerId, bool deferred = true)
    {
        if (!IsServer || !_clientPeers.TryGetValue(peerId, out var peer))
        {
            return false;
        }

        if (deferred)
        {
            peer.PeerDisconnectLater();
        }
        else
        {
            peer.PeerDisconnect();
        }

        return true;
    }

    /// <summary>
    /// Caps the work done in one frame. Events left over stay queued in ENet for the next _Process
    /// call.
    /// </summary>
    private const int MaxEventsPerProcess = 256;
    /// <summary>
    /// Minimum gap between two warnings that the per-frame cap was hit.
    /// </summary>
    private const uint EventCapLogCooldownMs = 1000;

    /// <summary>
    /// Drain ENet events. Must be called every frame.
    /// </summary>
    private void PollEvents()
    {
        var processed = 0;
        // _connection is checked on every pass because a client-side Disconnect event closes and
        // nulls it in the middle of the loop.
        while (_connection != null && processed < MaxEventsPerProcess)
        {
            // A zero timeout makes Service return at once; the result holds the event type at
            // index 0 and the peer at index 1.
            var result = _connection.Service(0);
            var evt = (ENetConnection.EventType)result[0].As<int>();
            // None means the queue is empty for this frame.
            if (evt == ENetConnection.EventType.None)
                break;

            processed++;

            var peer = result[1].As<ENetPacketPeer>();

            switch (evt)
            {
                // Error events count toward the cap but are only logged.
                case ENetConnection.EventType.Error:
                    Log.Warn("Network", "ENet event error");
                    break;

                case ENetConnection.EventType.Connect:
                    if (IsServer)
                        HandlePeerConnected(peer);
                    else
                        HandleConnectedToServer();
                    break;

                case ENetConnection.EventType.Disconnect:
                    if (IsServer)
                        HandlePeerDisconnected(peer);
                    else
                        HandleDisconnectedFromServer();
                    break;

                case ENetConnection.EventType.Receive:
                    HandlePacketReceived(peer);
                    break;
            }
        }

        // A frame that used exactly the cap also logs, because the loop cannot tell whether any
        // events are left.
        if (_connection != null && processed >= MaxEventsPerProcess)
        {
            LogEventCapHit();
        }
    }

    private void HandlePeerConnected(ENetPacketPeer peer)
    {
        // When every id is taken, the peer is dropped at once and no PeerConnected is raised.
        if (_availablePeerIds.Count == 0)
        {
            Log.Warn("Network", "No peer IDs available; refusing connection");
            peer.PeerDisconnectNow();
            return;
        }

        var peerId = _availablePeerIds.Pop();
        // Disconnect and Receive events supply only the peer object, so the id is stored on the
        // peer as metadata to map it back later.
        peer.SetMeta(MetaPeerIdKey, peerId);
        _clientPeers[peerId] = peer;

        Log.Info("Network", $"Peer connected, assigned id={peerId}");
        PeerConnected?.Invoke(peerId);
    }

    private void HandlePeerDisconnected(ENetPacketPeer peer)
    {
        // Peers that were refused never got an id, so their disconnect is ignored and no id is
        // pushed back twice.
        if (!peer.HasMeta(MetaPeerIdKey))
            return;

        var peerId = peer.GetMeta(MetaPeerIdKey).AsInt32();
        // The freed id goes on top of the stack and becomes the next one assigned.
        _availablePeerIds.Push(peerId);
        _clientPeers.Remove(peerId);

        Log.Info("Network", $"Peer disconnected, id={peerId}");
        PeerDisconnected?.Invoke(peerId);
    }

    private void HandleConnectedToServer()
    {
        Log.Info("Network", "Connected to server");
        ConnectedToServer?.Invoke();
    }

    private void HandleDisconnectedFromServer()
    {
        Log.Info("Network", "Disconnected from server");
        // Losing the server tears down the whole client. No disconnect is sent because the server
        // peer is already gone, and notify raises DisconnectedFromServer.
        CloseConnection(notify: true, sendDisconnect: false);
    }

    private void HandlePacketReceived(ENetPacketPeer peer)
    {
        var data = peer.GetPacket();
        // Bytes are counted before the size check, so dropped oversized packets still add to the
        // incoming total.
        _incomingBytesTotal += data.Length;

        // A server disconnects the sending client after its queued packets go out. A client
        // disconnects the server at once, and the resulting Disconnect event closes the
        // connection.
        if (data.Length > MaxPacketBytes)
        {
            Log.Warn("Network", $"Dropping oversized packet ({data.Length} bytes)");
            if (IsServer)
                peer.PeerDisconnectLater();
            else
                peer.PeerDisconnect();
            return;
        }

        if (IsServer)
        {
            // Packets from a peer with no assigned id are dropped without an event.
            if (!peer.HasMeta(MetaPeerIdKey))
                return;

            var peerId = peer.GetMeta(MetaPeerIdKey).AsInt32();
            ServerPacketReceived?.Invoke(peerId, data);
        }
        else
        {
            ClientPacketReceived?.Invoke(data);
        }
    }

    private void CloseConnection(bool notify, bool sendDisconnect)
    {
        if (_connection == null)
            return;

        // The role and the peer ids are captured before ClearConnectionState resets them, so the
        // notifications below still know what to announce.
        var wasServer = IsServer;
        var disconnectedIds = wasServer
            ? new List<int>(_clientPeers.Keys)
            : new List<int>();

        if (sendDisconnect)
        {
            if (wasServer)
            {
                foreach (var kvp in _clientPeers)
                {
                    kvp.Value.PeerDisconnect();
                }
            }
            else
            {
                _serverPeer?.PeerDisconnect();
            }
        }

        // Flush pushes out the queued disconnect messages before Destroy releases the host.
        _connection.Flush();
        _connection.Destroy();

        // Clear all synchronous local handles/maps BEFORE firing signals so
        // subscribers observe a fully cleared transport state
        ClearConnectionState();

        if (!notify)
            return;

        if (wasServer)
        {
            foreach (var peerId in disconnectedIds)
                PeerDisconnected?.Invoke(peerId);
        }
        else
        {
            DisconnectedFromServer?.Invoke();
        }
    }

    private void ClearConnectionState()
    {
        _connection = null;
        _serverPeer = null;
        _clientPeers.Clear();
        _availablePeerIds.Clear();
        IsServer = false;
        _incomingBytesTotal = 0;
        _outgoingBytesTotal = 0;
    }

    public NetworkDiagnosticsSnapshot GetDiagnosticsSnapshot()
    {
        var ping = GetPingStats();
        var isActive = IsActive;
        var isServer = IsServer;
        // On a client the count is 1 only while the server peer is fully connected, and 0 while
        // still connecting.
        var connectedClientCount = IsServer
            ? _clientPeers.Count
            : _serverPeer?.GetState() == ENetPacketPeer.PeerState.Connected ? 1 : 0;

        // The divisors turn ENet's fixed-point statistics into percentages: loss is scaled to
        // 65536 and throttle to 32, so a loss value of 32768 reads as 50%.
        return new NetworkDiagnosticsSnapshot(
            isActive,
            isServer,
            connectedClientCount,
            _incomingBytesTotal,
            _outgoingBytesTotal,
            ping.AverageMs,
            ping.MinMs,
            ping.MaxMs,
            TryGetPeerStatisticPercent(ENetPacketPeer.PeerStatistic.PacketLoss, 65536),
            TryGetPeerStatisticPercent(ENetPacketPeer.PeerStatistic.PacketThrottle, 32));
    }

    private const int DefaultChannel = 0;
    private const string MetaPeerIdKey = "peer_id";

    /// <summary>Maximum accepted ENet packet size in bytes.</summary>
    public const int MaxPacketBytes = 65536;

    private ENetConnection _connection;
    private ENetPacketPeer _serverPeer;

    private readonly Dictionary<int, ENetPacketPeer> _clientPeers
        = new Dictionary<int, ENetPacketPeer>();

    /// <summary>
    /// Free server ids: one is popped on connect and pushed back on disconnect, and the stack is
    /// emptied when the connection closes.
    /// </summary>
    private readonly Stack<int> _availablePeerIds
        = new Stack<int>();

    /// <summary>
    /// Both byte totals are reset on close, so they cover only the current connection.
    /// </summary>
    private long _incomingBytesTotal;
    private long _outgoingBytesTotal;
    /// <summary>
    /// Zero means no warning has been logged yet, so the first cap hit always logs.
    /// </summary>
    private ulong _lastEventCapLogAtMs;

    private void LogEventCapHit()
    {
        var now = Godot.Time.GetTicksMsec();
        // Example: a cap hit logged at 5000 ms suppresses one at 5400 ms (400 < 1000); a hit at
        // 6000 ms logs again.
        if (_lastEventCapLogAtMs != 0 && now - _lastEventCapLogAtMs < EventCapLogCooldownMs)
        {
            return;
        }

        _lastEventCapLogAtMs = now;
        Log.Warn("Network",
            $"Processed {MaxEventsPerProcess} ENet events this frame; deferring remaining events.");
    }

    private PingStats GetPingStats()
    {
        if (_connection == null)
        {
            return default;
        }

        // A client has one sample, the server's ping, and reports it as min, average and max.
        if (!IsServer)
        {
            var pingMs = TryGetPeerPingMs(_serverPeer);
            return new PingStats(pingMs, pingMs, pingMs);
        }

        // The server aggregates its connected clients and skips any that have no ping. Example:
        // pings 20, 31 and 45 give min 20, average round(96/3)=32 and max 45.
        var sampleCount = 0;
        var totalMs = 0;
        var minMs = int.MaxValue;
        var maxMs = int.MinValue;
        foreach (var peer in _clientPeers.Values)
        {
            var pingMs = TryGetPeerPingMs(peer);
            if (!pingMs.HasValue)
            {
                continue;
            }

            totalMs += pingMs.Value;
            minMs = Math.Min(minMs, pingMs.Value);
            maxMs = Math.Max(maxMs, pingMs.Value);
            sampleCount++;
        }

        // When no client gives a ping, all three values stay null.
        if (sampleCount <= 0)
        {
            return default;
        }

        // Math.Round rounds halves to even by default, so an average of 32.5 becomes 32.
        return new PingStats(minMs, (int)Math.Round((double)totalMs / sampleCount), maxMs);
    }

    private static int? TryGetPeerPingMs(ENetPacketPeer peer)
    {
        if (peer == null || peer.GetState() != ENetPacketPeer.PeerState.Connected)
        {
            return null;
        }

        var latestRttMs = peer.GetStatistic(ENetPacketPeer.PeerStatistic.LastRoundTripTime);
        var rttMs = peer.GetStatistic(ENetPacketPeer.PeerStatistic.RoundTripTime);
        // The last round-trip time is preferred, with the smoothed RTT as fallback when it is 0;
        // zero from both gives null rather than a 0 ms ping.
        var pingMs = latestRttMs > 0 ? latestRttMs : rttMs;
        return pingMs > 0 ? (int)Math.Round(pingMs) : null;
    }

    /// <summary>
    /// On the server this is the mean of each connected client's percentage. It is null when no
    /// client is connected or when the scale is not positive.
    /// </summary>
    private double? TryGetPeerStatisticPercent(ENetPacketPeer.PeerStatistic statistic, long scale)
    {
        if (_connection == null || scale <= 0)
        {
            return null;
        }

        if (!IsServer)
        {
            return TryGetPeerStatisticPercent(_serverPeer, statistic, scale);
        }

        var sampleCount = 0;
        var totalPercent = 0.0;
        foreach (var peer in _clientPeers.Values)
        {
            var percent = TryGetPeerStatisticPercent(peer, statistic, scale);
            if (!percent.HasValue)
            {
                continue;
            }

            totalPercent += percent.Value;
            sampleCount++;
        }

        return sampleCount > 0 ? totalPercent / sampleCount : null;
    }

    private static double? TryGetPeerStatisticPercent(
        ENetPacketPeer peer,
        ENetPacketPeer.PeerStatistic statistic,
        long scale)
    {
        if (peer == null || peer.GetState() != ENetPacketPeer.PeerState.Connected)
        {
            return null;
        }

        // GetStatistic returns a double, so the division is floating-point; for example, a
        // throttle of 16 with scale 32 gives 50, and results are clamped to 0..100.
        return Math.Clamp(peer.GetStatistic(statistic) / scale * 100.0, 0.0, 100.0);
    }

    private readonly record struct PingStats(int? MinMs, int? AverageMs, int? MaxMs);

    /// <summary>
    /// Send raw bytes to a specific client by peer ID.
    /// </summary>
    public void SendRaw(int peerId, byte[] data, TransportDeliveryMode deliveryMode)
    {
        // The Send* wrappers call their Try* twins and log a failure instead of returning it.
        var result = TrySendRaw(peerId, data, deliveryMode);
        if (!result.Succeeded)
        {
            LogRawSendFailure(nameof(SendRaw), result, data.Length);
        }
    }

    /// <summary>
    /// Send raw bytes to a specific client by peer ID and return a structured result.
    /// </summary>
    public RawSendResult TrySendRaw(int peerId, byte[] data, TransportDeliveryMode deliveryMode)
    {
        // Checks run as role, then size, then peer lookup, and the first one that fails sets the
        // reason.
        if (!IsServer)
        {
            return RawSendResult.Failure(RawSendFailureReason.InvalidState, Error.Failed,
                $"{nameof(SendRaw)} called while not server");
        }

        if (data.Length > MaxPacketBytes)
        {
            return RawSendResult.Failure(RawSendFailureReason.Oversized, Error.Failed,
                $"raw packet is {data.Length} bytes, max is {MaxPacketBytes} bytes");
        }

        if (!_clientPeers.TryGetValue(peerId, out var peer))
        {
            return RawSendResult.Failure(RawSendFailureReason.UnknownPeer, Error.Failed,
                $"unknown peer id {peerId}");
        }

        return TrySendToPeer(peer, data, deliveryMode);
    }

    /// <summary>
    /// Broadcast raw bytes to all connected clients.
    /// </summary>
    public void BroadcastRaw(byte[] data, TransportDeliveryMode deliveryMode)
    {
        var result = TryBroadcastRaw(data, deliveryMode);
        if (!result.Succeeded)
        {
            LogRawSendFailure(nameof(BroadcastRaw), result, data.Length);
        }
    }

    /// <summary>
    /// Broadcast raw bytes to all connected clients and return combined send results.
    /// </summary>
    public RawSendResult TryBroadcastRaw(byte[] data, TransportDeliveryMode deliveryMode)
    {
        if (!IsServer)
        {
            return RawSendResult.Failure(RawSendFailureReason.InvalidState, Error.Failed,
                $"{nameof(BroadcastRaw)} called while not server");
        }

        if (data.Length > MaxPacketBytes)
        {
            return RawSendResult.Failure(RawSendFailureReason.Oversized, Error.Failed,
                $"raw packet is {data.Length} bytes, max is {MaxPacketBytes} bytes");
        }

        // Every client is tried even after a failure. Example: with three clients where the second
        // is not yet connected, the result is a failure with the InvalidState reason, 3 attempted
        // and 2 successful. With no clients it is Success(0, 0).
        var attemptedCount = 0;
        var successCount = 0;
        RawSendResult? firstFailure = null;

        foreach (var peer in _clientPeers.Values)
        {
            attemptedCount++;
            var peerResult = TrySendToPeer(peer, data, deliveryMode);
            if (peerResult.Succeeded)
            {
                successCount++;
            }
            else
            {
                firstFailure ??= peerResult;
            }
        }

        return firstFailure == null
            ? RawSendResult.Success(attemptedCount, successCount)
            : RawSendResult.Failure(
                firstFailure.Value.FailureReason,
                firstFailure.Value.TransportError,
                firstFailure.Value.Message,
                attemptedCount,
                successCount);
    }

    /// <summary>
    /// Client sends raw bytes to server.
    /// </summary>
    public void SendRawToServer(byte[] data, TransportDeliveryMode deliveryMode)
    {
        var result = TrySendRawToServer(data, deliveryMode);
        if (!result.Succeeded)
        {
            LogRawSendFailure(nameof(SendRawToServer), result, data.Length);
        }
    }

    /// <summary>
    /// Client sends raw bytes to server and returns a structured result.
    /// </summary>
    public RawSendResult TrySendRawToServer(byte[] data, TransportDeliveryMode deliveryMode)
    {
        if (IsServer)
        {
            return RawSendResult.Failure(RawSendFailureReason.InvalidState, Error.Failed,
                $"{nameof(SendRawToServer)} called while server");
        }

        if (data.Length > MaxPacketBytes)
        {
            return RawSendResult.Failure(RawSendFailureReason.Oversized, Error.Failed,
                $"raw packet is {data.Length} bytes, max is {MaxPacketBytes} bytes");
        }

        // Covers a client that has not been started, or one that is already closed, since IsServer
        // is also false when inactive.
        if (_serverPeer == null)
        {
            return RawSendResult.Failure(
                RawSendFailureReason.NoServerPeer,
                Error.Failed,
                "no server peer");
        }

        return TrySendToPeer(_serverPeer, data, deliveryMode);
    }

    private RawSendResult TrySendToPeer(ENetPacketPeer peer, byte[] data, TransportDeliveryMode deliveryMode)
    {
        // Peers still connecting or disconnecting are refused, so a client cannot send until
        // ConnectedToServer has fired.
        var state = peer.GetState();
        if (state != ENetPacketPeer.PeerState.Connected)
        {
            return RawSendResult.Failure(
                RawSendFailureReason.InvalidState,
                Error.Failed,
                $"peer is {state}");
        }

        // All traffic goes over channel 0.
        var err = peer.Send(DefaultChannel, data, ToEnetFlags(deliveryMode));
        if (err != Error.Ok)
        {
            return RawSendResult.Failure(RawSendFailureReason.TransportError, err, $"ENet send failed: {err}",
                attemptedPeers: 1, successfulPeers: 0);
        }

        // Only sends that ENet accepted are counted; a broadcast adds the payload once for each
        // successful peer.
        _outgoingBytesTotal += data.Length;

        return RawSendResult.Success(attemptedPeers: 1, successfulPeers: 1);
    }

    private static int ToEnetFlags(TransportDeliveryMode deliveryMode)
    {
        // Unreliable maps to no flags, and any unlisted mode falls back to reliable.
        return deliveryMode switch
        {
            TransportDeliveryMode.Reliable => (int)ENetPacketPeer.FlagReliable,
            TransportDeliveryMode.Unsequenced => (int)ENetPacketPeer.FlagUnsequenced,
            TransportDeliveryMode.Unreliable => 0,
            _ => (int)ENetPacketPeer.FlagReliable
        };
    }

    private static void LogRawSendFailure(string operation, RawSendResult result, int sizeBytes)
        => Log.Warn("Network",
            $"{operation} failed: size={sizeBytes} reason={result.FailureReason} error={result.TransportError} detail={result.Message}");
}
