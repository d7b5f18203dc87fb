/*
 * An in-process transport that acts as either a server or a client over a shared LoopbackNetwork.
 * The server registers under an id, and each client connects through the network, which takes a
 * peer id from the server's free-id stack. Sends copy the payload and queue a delivery closure on
 * the network, so packets and connect events only arrive when the network is pumped. A disconnect
 * resets the client's state, either at once or through the queue, and then raises the matching
 * events. Byte totals count payload sizes sent and received, and they return to zero when a role
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace ButlersMansion.Network.Transport;

public sealed class LoopbackNetTransport : INetTransport
{
    /// <summary>
    /// Server side: maps each live peer id to the client transport that holds it. Its keys are
    /// exposed as ConnectedPeerIds.
    /// </summary>
    private readonly Dictionary<int, LoopbackNetTransport> _clientPeers = new();
    /// <summary>
    /// Free peer ids. StartServer pushes maxPeers down to 1, so Pop hands out 1 first, and
    /// DisconnectPeer pushes a freed id back so it is reused next. With maxPeers 3, clients get 1
    /// and 2; if 1 leaves, the next client gets 1 again.
    /// </summary>
    private readonly Stack<int> _availablePeerIds = new();

    /// <summary>
    /// Set by StartServer for a server and by MarkConnectedToServer for a client. ClearServerState
    /// sets it back to null.
    /// </summary>
    private LoopbackNetwork? _network;
    /// <summary>
    /// Client side: the server transport this client was accepted by and the peer id it was given.
    /// TrySendRawToServer treats a null server or a peer id of 0 or less as not connected.
    /// </summary>
    private LoopbackNetTransport? _server;
    private string _serverId = string.Empty;
    private int _assignedPeerId;
    /// <summary>
    /// Sums of payload lengths, reported by GetDiagnosticsSnapshot and reset to zero by
    /// MarkDisconnectedFromServer and ClearServerState.
    /// </summary>
    private long _incomingBytesTotal;
    private long _outgoingBytesTotal;

    public bool IsServer { get; private set; }

    public bool IsActive { get; private set; }

    public IReadOnlyCollection<int> ConnectedPeerIds => _clientPeers.Keys;

    public event Action<int>? PeerConnected;

    public event Action<int>? PeerDisconnected;

    public event Action<int, byte[]>? ServerPacketReceived;

    public event Action? ConnectedToServer;

    public event Action? DisconnectedFromServer;

    public event Action<byte[]>? ClientPacketReceived;

    /// <summary>
    /// Returns Failed for a non-loopback target, AlreadyExists if already active in either role, or
    /// InvalidParameter for maxPeers of 0 or less. Otherwise it returns the network's error for a
    /// blank or duplicate id. No state changes unless registration succeeds.
    /// </summary>
    public Error StartServer(
        TransportListenTarget target,
        int maxPeers
    )
    {
        if ( target is not LoopbackListenTarget loopbackTarget )
        {
            return Error.Failed;
        }

        if ( IsActive )
        {
            return Error.AlreadyExists;
        }

        if ( maxPeers <= 0 )
        {
            return Error.InvalidParameter;
        }

        var registerError = loopbackTarget.Network.RegisterServer( loopbackTarget.ServerId, this );

        if ( registerError != Error.Ok )
        {
            return registerError;
        }

        _network = loopbackTarget.Network;
        _serverId = loopbackTarget.ServerId;
        IsServer = true;
        IsActive = true;

        _availablePeerIds.Clear();

        // Fills the stack so that ids 1 through maxPeers are free, with 1 on top.
        for ( var peerId = maxPeers; peerId >= 1; peerId-- )
        {
            _availablePeerIds.Push( peerId );
        }

        return Error.Ok;
    }

    /// <summary>
    /// Checks only the target type and the active flag. The network looks up the server, assigns
    /// the peer id, sets this client's state and returns DoesNotExist or CantConnect on failure.
    /// </summary>
    public Error StartClient(
        ConnectionTarget target
    )
    {
        if ( target is not LoopbackConnectionTarget loopbackTarget )
        {
            return Error.Failed;
        }

        if ( IsActive )
        {
            return Error.AlreadyExists;
        }

        return loopbackTarget.Network.ConnectClient( loopbackTarget.ServerId, this );
    }

    /// <summary>
    /// A server drops every peer at once, unregisters and wipes its state. A client asks its server
    /// to drop its own peer id, which resets the client immediately and raises the disconnect
    /// events for both sides.
    /// </summary>
    public void Disconnect()
    {
        if ( !IsActive )
        {
            return;
        }

        if ( IsServer )
        {
            // Copies the keys because DisconnectPeer removes entries, and changing the dictionary
            // while enumerating it would throw.
            var peerIds = _clientPeers.Keys.ToArray();

            foreach ( var peerId in peerIds )
            {
                DisconnectPeer( peerId, false );
            }

            _network?.UnregisterServer( _serverId, this );
            ClearServerState();

            return;
        }

        _server?.DisconnectPeer( _assignedPeerId, false );
    }

    /// <summary>
    /// Returns false on a non-server or for an unknown id. The id goes back to the free stack at
    /// once, so a new client can take it before the queued events run.
    /// </summary>
    public bool DisconnectPeer(
        int peerId,
        bool deferred = true
    )
    {
        if ( !IsServer || !_clientPeers.TryGetValue( peerId, out var client ) )
        {
            return false;
        }

        _clientPeers.Remove( peerId );
        _availablePeerIds.Push( peerId );
        var network = _network;

        // A deferred reset waits on the queue behind packets already sent to the client; otherwise
        // the client is reset at once. Its sends fail from the reset on, while the events wait for
        // the next pump.
        if ( !deferred || network is null )
        {
            client.MarkDisconnectedFromServer();
        }
        else
        {
            network.Enqueue( client.MarkDisconnectedFromServer );
        }

        // With no network, the events fire at once: first the server's PeerDisconnected, then the
        // client's DisconnectedFromServer.
        if ( network is null )
        {
            NotifyPeerDisconnected( peerId );
            client.NotifyDisconnectedFromServer();

            return true;
        }

        // These are queued after the deferred reset, so by the time the handlers run, the client
        // is already inactive.
        network.Enqueue( () => NotifyPeerDisconnected( peerId ) );
        network.Enqueue( client.NotifyDisconnectedFromServer );

        return true;
    }

    public RawSendResult TrySendRaw(
        int peerId,
        byte[] data,
        TransportDeliveryMode deliveryMode
    )
    {
        // The checks run in this order: role, then size, then peer; each failure reports zero
        // attempted and zero successful.
        if ( !IsServer )
        {
            return RawSendResult.Failure(
                RawSendFailureReason.InvalidState,
                Error.Failed,
                "TrySendRaw called while not server",
                0,
                0
            );
        }

        if ( data.Length > NetworkTransportLimits.MaxPacketBytes )
        {
            return RawSendResult.Failure(
                RawSendFailureReason.Oversized,
                Error.Failed,
                $"raw packet is {data.Length} bytes, max is {NetworkTransportLimits.MaxPacketBytes} bytes",
                0,
                0
            );
        }

        if ( !_clientPeers.TryGetValue( peerId, out var client ) )
        {
            return RawSendResult.Failure(
                RawSendFailureReason.UnknownPeer,
                Error.Failed,
                $"unknown peer id {peerId}",
                0,
                0
            );
        }

        // Counted when the packet is queued, not when it is delivered.
        _outgoingBytesTotal += data.Length;
        // The copy lets the caller reuse or change its buffer after this returns without altering
        // what the client receives.
        var packetCopy = CopyPacket( data );
        // ReceiveFromServer drops the packet if the client has been reset before the pump delivers
        // it.
        _network?.Enqueue( () => client.ReceiveFromServer( packetCopy ) );

        return RawSendResult.Success( 1, 1 );
    }

    public RawSendResult TryBroadcastRaw(
        byte[] data,
        TransportDeliveryMode deliveryMode
    )
    {
        if ( !IsServer )
        {
            return RawSendResult.Failure(
                RawSendFailureReason.InvalidState,
                Error.Failed,
                "TryBroadcastRaw called while not server",
                0,
                0
            );
        }

        if ( data.Length > NetworkTransportLimits.MaxPacketBytes )
        {
            return RawSendResult.Failure(
                RawSendFailureReason.Oversized,
                Error.Failed,
                $"raw packet is {data.Length} bytes, max is {NetworkTransportLimits.MaxPacketBytes} bytes",
                0,
                0
            );
        }

        // The attempted count covers every peer in the snapshot, and the successful count covers
        // those TrySendRaw accepted. Each send makes its own copy and adds to the outgoing total.
        var attempted = 0;
        var successful = 0;
        var peerIds = _clientPeers.Keys.ToArray();

        foreach ( var peerId in peerIds )
        {
            attempted++;

            if ( TrySendRaw( peerId, data, deliveryMode ).Succeeded )
            {
                successful++;
            }
        }

        return RawSendResult.Success( attempted, successful );
    }

    public RawSendResult TrySendRawToServer(
        byte[] data,
        TransportDeliveryMode deliveryMode
    )
    {
        if ( IsServer )
        {
            return RawSendResult.Failure(
                RawSendFailureReason.InvalidState,
                Error.Failed,
                "TrySendRawToServer called while server",
                0,
                0
            );
        }

        if ( data.Length > NetworkTransportLimits.MaxPacketBytes )
        {
            return RawSendResult.Failure(
                RawSendFailureReason.Oversized,
                Error.Failed,
                $"raw packet is {data.Length} bytes, max is {NetworkTransportLimits.MaxPacketBytes} bytes",
                0,
                0
            );
        }

        // Checked after the size check, so an oversized packet reports Oversized even when not
        // connected.
        if ( !IsActive || _server is null || _assignedPeerId <= 0 )
        {
            return RawSendResult.Failure(
                RawSendFailureReason.NoServerPeer,
                Error.Failed,
                "no server peer",
                0,
                0
            );
        }

        _outgoingBytesTotal += data.Length;
        // Captured in locals so the closure uses the server and peer id as they were at send time.
        // A later reset clears the fields but does not change these values.
        var server = _server;
        var peerId = _assignedPeerId;
        var packetCopy = CopyPacket( data );
        _network?.Enqueue( () => server.ReceiveFromClient( peerId, packetCopy ) );

        return RawSendResult.Success( 1, 1 );
    }

    /// <summary>
    /// The peer count is the live peer count on a server, 1 on an active client, and 0 otherwise.
    /// The fields after the byte totals are fixed zeros and null.
    /// </summary>
    public NetworkDiagnosticsSnapshot GetDiagnosticsSnapshot()
    {
        return new NetworkDiagnosticsSnapshot(
            IsActive,
            IsServer,
            IsServer ? _clientPeers.Count : IsActive ? 1 : 0,
            _incomingBytesTotal,
            _outgoingBytesTotal,
            0,
            0,
            0,
            0.0,
            null
        );
    }

    /// <summary>
    /// Returns -1 when this is not an active server or when every id is taken. ConnectClient treats
    /// any value of 0 or less as a failure.
    /// </summary>
    internal int AcceptClient(
        LoopbackNetTransport client
    )
    {
        if ( !IsServer || !IsActive || _availablePeerIds.Count == 0 )
        {
            return -1;
        }

        var peerId = _availablePeerIds.Pop();
        _clientPeers[peerId] = client;

        return peerId;
    }

    /// <summary>
    /// Called by the network right after AcceptClient succeeds and before the connect events are
    /// queued.
    /// </summary>
    internal void MarkConnectedToServer(
        LoopbackNetwork network,
        LoopbackNetTransport server,
        int assignedPeerId
    )
    {
        _network = network;
        _server = server;
        _assignedPeerId = assignedPeerId;
        IsServer = false;
        IsActive = true;
    }

    /// <summary>
    /// Leaves _network set; only the server link, peer id, flags and totals are cleared.
    /// </summary>
    internal void MarkDisconnectedFromServer()
    {
        _server = null;
        _assignedPeerId = 0;
        IsActive = false;
        IsServer = false;
        _incomingBytesTotal = 0;
        _outgoingBytesTotal = 0;
    }

    /// <summary>
    /// The guard stops a queued connect event from firing if the role ended before the pump. The
    /// disconnect notifiers have no guard because they run after the reset.
    /// </summary>
    internal void NotifyPeerConnected(
        int peerId
    )
    {
        if ( IsActive && IsServer )
        {
            PeerConnected?.Invoke( peerId );
        }
    }

    internal void NotifyPeerDisconnected(
        int peerId
    )
    {
        PeerDisconnected?.Invoke( peerId );
    }

    internal void NotifyConnectedToServer()
    {
        if ( IsActive && !IsServer )
        {
            ConnectedToServer?.Invoke();
        }
    }

    internal void NotifyDisconnectedFromServer()
    {
        DisconnectedFromServer?.Invoke();
    }

    /// <summary>
    /// Private, yet invoked from other instances' queued closures, which C# permits within the same
    /// class. The packet is dropped if the peer id is no longer held when it is delivered.
    /// </summary>
    private void ReceiveFromClient(
        int peerId,
        byte[] data
    )
    {
        if ( !IsActive || !IsServer || !_clientPeers.ContainsKey( peerId ) )
        {
            return;
        }

        _incomingBytesTotal += data.Length;
        ServerPacketReceived?.Invoke( peerId, data );
    }

    private void ReceiveFromServer(
        byte[] data
    )
    {
        if ( !IsActive || IsServer )
        {
            return;
        }

        _incomingBytesTotal += data.Length;
        ClientPacketReceived?.Invoke( data );
    }

    private void ClearServerState()
    {
        _clientPeers.Clear();
        _availablePeerIds.Clear();
        _network = null;
        _serverId = string.Empty;
        IsServer = false;
        IsActive = false;
        _incomingBytesTotal = 0;
        _outgoingBytesTotal = 0;
    }

    /// <summary>
    /// Makes a byte-for-byte copy with Buffer.BlockCopy; an empty array gives an empty copy.
    /// </summary>
    private static byte[] CopyPacket(
        byte[] data
    )
    {
        var copy = new byte[data.Length];
        Buffer.BlockCopy( data, 0, copy, 0, data.Length );

        return copy;
    }
}
