/*
 * Network transport that serves both server and client sides. It starts either side, sends raw
 * bytes with a chosen delivery mode, reports diagnostics, and raises events for peer connects,
 * disconnects and received packets. The server events carry a peer id.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ButlersMansion.Network.Transport;

public interface INetTransport
{
    bool IsServer { get; }
    bool IsActive { get; }
    IReadOnlyCollection<int> ConnectedPeerIds { get; }
    event Action<int> PeerConnected;
    event Action<int> PeerDisconnected;
    event Action<int, byte[]> ServerPacketReceived;
    event Action ConnectedToServer;
    event Action DisconnectedFromServer;
    event Action<byte[]> ClientPacketReceived;
    Error StartServer(TransportListenTarget target, int maxPeers);
    Error StartClient(ConnectionTarget target);
    void Disconnect();
    /// <summary>
    /// By default the peer disconnect is deferred; the result says whether the request was taken.
    /// </summary>
    bool DisconnectPeer(int peerId, bool deferred = true);
    /// <summary>
    /// A send returns a result instead of throwing, so the caller can inspect why it failed.
    /// </summary>
    RawSendResult TrySendRaw(int peerId, byte[] data, TransportDeliveryMode deliveryMode);
    RawSendResult TryBroadcastRaw(byte[] data, TransportDeliveryMode deliveryMode);
    RawSendResult TrySendRawToServer(byte[] data, TransportDeliveryMode deliveryMode);
    NetworkDiagnosticsSnapshot GetDiagnosticsSnapshot();
}
