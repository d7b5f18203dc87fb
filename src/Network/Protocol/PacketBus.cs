using System;
using System.Collections.Generic;
using Godot;
using ButlersMansion.Core.Logging;
using ButlersMansion.Network.Transport;

namespace ButlersMansion.Network.Protocol;

/// <summary>
/// Central packet dispatcher. Autoload "PacketBus" so anything receiving packets or
/// sending packets can reach it without holding a reference.
///
/// On the server, raw packet bytes from the transport get decoded + forwarded to
/// whichever subsystem (lobby, movement, combat, ...) has subscribed.
///
/// On the client, raw packet bytes get decoded + forwarded to whichever client-side
/// subsystem has subscribed.
/// </summary>
public partial class PacketBus : Node
{
    /// <summary>
    /// Only set when ExposeAsInstance is true, so scene-owned buses leave it untouched; it is reset
    /// to null on exit only if it still points at this bus.
    /// </summary>
    public static PacketBus Instance { get; private set; } = null!;

    /// <summary>
    /// Optional autoload registration for normal runtime discovery. Scene-owned
    /// multiplayer flows configure an explicit per-instance PacketBus and leave
    /// this disabled so server/client hosts cannot steal each other's dispatcher.
    /// </summary>
    public bool ExposeAsInstance { get; set; } = true;

    private INetTransport? _transport;
    /// <summary>
    /// Keyed by transport peer id; entries are dropped when that peer disconnects or the transport
    /// changes, so counts never carry over to a reused id.
    /// </summary>
    private readonly Dictionary<int, int> _serverDecodeFailures = new();
    /// <summary>
    /// Shared by both sides: the fourth rejected or undecodable packet from one peer, or from the
    /// server, triggers a disconnect.
    /// </summary>
    public const int MaxDecodeFailuresPerPeer = 4;
    private int _clientDecodeFailures;

    /// <summary>Server-side: subscribe to packets RECEIVED from clients.</summary>
    public event Action<int, IPacket>? ServerPacketReceived;

    /// <summary>Client-side: subscribe to packets RECEIVED from the server.</summary>
    public event Action<IPacket>? ClientPacketReceived;

    public override void _EnterTree()
    {
        if (ExposeAsInstance) Instance = this;
    }

    public void Configure(INetTransport transport)
    {
        // Re-configuring with the same transport is a no-op, so handlers are never subscribed
        // twice and failure counts survive.
        if (ReferenceEquals(_transport, transport)) return;
        // Unhook the previous transport first, otherwise its events would keep feeding this bus
        // alongside the new one.
        DisconnectTransport();
        // Counts belong to the old connection and must not count against peers on the new
        // transport.
        ClearDecodeFailures();
        _transport = transport;
        _transport.ServerPacketReceived += OnServerRaw;
        _transport.ClientPacketReceived += OnClientRaw;
        _transport.PeerDisconnected += OnPeerDisconnected;
        _transport.DisconnectedFromServer += OnDisconnectedFromServer;
    }

    public override void _ExitTree()
    {
        DisconnectTransport();
        ClearDecodeFailures();
        // Another bus may have taken Instance since this one entered the tree; only clear it if it
        // is still ours.
        if (ExposeAsInstance && ReferenceEquals(Instance, this)) Instance = null!;
    }

    /// <summary>
    /// Unsubscribes from the owned transport. A shared event bus must not tear down the
    /// transport itself, but callers need a setup-failure path that cannot leave stale
    /// handlers forwarding packets into discarded subsystem instances.
    /// </summary>
    public void DisconnectTransport()
    {
        if (_transport is null) return;

        _transport.ServerPacketReceived -= OnServerRaw;
        _transport.ClientPacketReceived -= OnClientRaw;
        _transport.PeerDisconnected -= OnPeerDisconnected;
        _transport.DisconnectedFromServer -= OnDisconnectedFromServer;
        _transport = null;
    }

    private void OnServerRaw(int peerId, byte[] data)
    {
        // Validation runs before decoding so packets that are oversized or meant for the other
        // direction never reach the deserializer.
        PacketReceiveValidationResult validation = PacketInboundPolicy.Validate(
            data,
            PacketDirection.ClientToServer);
        if (!validation.Succeeded)
        {
            LogReceiveValidationFailure($"server-side packet from peer {peerId}", validation);
            RegisterServerDecodeFailure(peerId);
            return;
        }

        IPacket packet;
        try
        {
            packet = PacketCodec.Decode(data);
        }
        catch (Exception e)
        {
            Log.Warn("Protocol", $"Failed to decode server-side packet from peer {peerId}: {e.Message}");
            RegisterServerDecodeFailure(peerId);
            return;
        }

        // A throwing subscriber is logged but does not count as a decode failure, so handler bugs
        // never disconnect a peer.
        try
        {
            ServerPacketReceived?.Invoke(peerId, packet);
        }
        catch (Exception e)
        {
            Log.Error("Protocol", $"Server-side handler failed for {packet.GetType().Name} from peer {peerId}: {e}");
        }
    }

    private void OnClientRaw(byte[] data)
    {
        PacketReceiveValidationResult validation = PacketInboundPolicy.Validate(
            data,
            PacketDirection.ServerToClient);
        if (!validation.Succeeded)
        {
            LogReceiveValidationFailure("client-side packet", validation);
            RegisterClientDecodeFailure();
            return;
        }

        IPacket packet;
        try
        {
            packet = PacketCodec.Decode(data);
        }
        catch (Exception e)
        {
            Log.Warn("Protocol", "Failed to decode client-side packet: " + e.Message);
            RegisterClientDecodeFailure();
            return;
        }

        try
        {
            ClientPacketReceived?.Invoke(packet);
        }
        catch (Exception e)
        {
            Log.Error("Protocol", $"Client-side handler failed for {packet.GetType().Name}: {e}");
        }
    }

    private void RegisterServerDecodeFailure(int peerId)
    {
        // Missing peers start at zero, so the first failure stores 1.
        int failureCount = _serverDecodeFailures.GetValueOrDefault(peerId) + 1;
        _serverDecodeFailures[peerId] = failureCount;
        // With a limit of 4, failures 1 to 3 only count; the fourth and any later ones call
        // DisconnectPeer.
        if (failureCount < MaxDecodeFailuresPerPeer) return;

        Log.Warn("Protocol", $"Disconnecting peer {peerId} after {failureCount} decode failures");
        _transport?.DisconnectPeer(peerId, true);
    }

    private void RegisterClientDecodeFailure()
    {
        _clientDecodeFailures++;
        // Counts are not reset here; they are cleared when the server connection drops or the
        // transport is reconfigured.
        if (_clientDecodeFailures < MaxDecodeFailuresPerPeer) return;
        if (_transport?.IsActive == true) _transport.Disconnect();
    }

    private static void LogReceiveValidationFailure(
        string source,
        PacketReceiveValidationResult validation)
    {
        // Validation may fail before an id or descriptor is known, so missing values print as "-".
        string packetId = validation.PacketId?.ToString() ?? "-";
        string packetName = validation.Descriptor?.Type.Name ?? "-";
        Log.Warn("Protocol", $"Rejected {source}: packet={packetName} id={packetId} size={validation.SizeBytes}/{validation.MaxBytes} expected={validation.ExpectedDirection} reason={validation.FailureReason} detail={validation.Detail}");
    }

    private void OnPeerDisconnected(int peerId)
    {
        _serverDecodeFailures.Remove(peerId);
    }

    private void OnDisconnectedFromServer()
    {
        _clientDecodeFailures = 0;
    }

    private void ClearDecodeFailures()
    {
        _serverDecodeFailures.Clear();
        _clientDecodeFailures = 0;
    }
}
