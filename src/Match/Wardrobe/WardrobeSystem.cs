/*
 * Keeps per-peer garment overrides keyed by peer id and slot, and answers effective garment ids by
 * falling back to the catalog default for any slot without an override. On the server, select
 * requests are checked against slot, roster and lobby-wardrobe availability and then stored, and a
 * wardrobe broadcast is requested through the state publisher, which calls back into
 * BroadcastStateNow. Received state packets and late-join snapshots both pass through ApplyState,
 * which makes the store match the packet and then raises change events. Disconnects drop a peer's
 * overrides and request a rebroadcast.
 */
using System.Collections.Generic;
using ButlersMansion.Core.Logging;
using ButlersMansion.Game.World.Occupancy;
using ButlersMansion.Match.World;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Sessions;
using Godot;
using MessagePack;
using MessagePack.Resolvers;

namespace ButlersMansion.Match.Wardrobe;

/// <summary>
/// Server-authoritative wardrobe look store + broadcast. The host owns
/// peerId to {slot to garmentId}; clients mirror the dictionary from the host's state for their
/// remote player avatars. A peer's looks default lazily
/// (<see cref="WardrobeGarmentCatalog.GetDefault"/>), so the host has no per-join work and the
/// wire carries only overrides from the default.
/// </summary>
public partial class WardrobeSystem : MatchSystem, ISnapshotContributor
{
    /// <summary>
    /// WriteSnapshot and ReadSnapshot share these options, so snapshot bytes round-trip with the
    /// same resolver and the untrusted-data security mode.
    /// </summary>
    private static readonly MessagePackSerializerOptions MsgPackOpts = StandardResolver.Options.WithSecurity(MessagePackSecurity.UntrustedData);

    /// <summary>
    /// The outer key is the peer id and the inner map goes from slot to garment id. Only overrides
    /// are stored, so a missing peer or slot means the catalog default. An empty inner map stays
    /// until its peer is removed.
    /// </summary>
    private readonly Dictionary<int, Dictionary<string, string>> _garments = [];
    /// <summary>
    /// Set once in _Ready; the server-only registrations and the guards in the request handlers
    /// depend on it.
    /// </summary>
    private bool _isServer;

    public string SnapshotKey => "wardrobe";
    public int SnapshotOrder => 36;

    /// <summary>Garments changed — remote avatars restyle.</summary>
    public event System.Action? Changed;

    /// <summary>
    /// One peer's garment in one slot became <paramref name="garmentId"/>
    /// — fires only for values applied from a received wardrobe state.
    /// </summary>
    public event System.Action<int, string, string>? GarmentChanged;

    // ------------------------------------------------------------------
    // Lifecycle
    // ------------------------------------------------------------------

    public override void _Ready()
    {
        _isServer = Services.Transport.IsServer;
        // The state handler is registered in every role. Only the server also takes select and
        // exit requests, publishes the wardrobe channel and tracks disconnects.
        Services.PacketRouter.OnClient<WardrobeStatePacket>(this, ApplyState);

        if (_isServer)
        {
            Services.PacketRouter.OnServer<WardrobeSelectGarmentRequestPacket>(
                this,
                HandleSelectRequest);
            Services.PacketRouter.OnServer<WardrobeExitRequestPacket>(this, HandleExitRequest);
            // Request handlers call Request on this channel instead of broadcasting directly, so
            // the actual send happens when the publisher invokes BroadcastStateNow.
            Match.ServerStatePublisher.Register(
                ServerStateChannel.Wardrobe,
                BroadcastStateNow);
            Services.Transport.PeerDisconnected += OnPeerDisconnected;
        }
    }

    public override void _ExitTree()
    {
        // Removes every packet handler this node registered in _Ready. The loader caches below are
        // cleared in every role.
        Services.PacketRouter.UnsubscribeOwner(this);
        if (_isServer)
        {
            Match.ServerStatePublisher.Unregister(ServerStateChannel.Wardrobe);
            Services.Transport.PeerDisconnected -= OnPeerDisconnected;
        }
        WardrobeIconLoader.ClearCache();
        WardrobeGarmentLoader.ClearCache();
    }

    // ------------------------------------------------------------------
    // Lookups
    // ------------------------------------------------------------------

    /// <summary>Effective garment id for a peer's slot — the override, else the default family garment.</summary>
    public string GetGarmentId(int peerId, string slot)
    {
        // An empty stored id counts as absent, so it still resolves to the slot default.
        if (_garments.TryGetValue(peerId, out var perSlot) &&
            perSlot.TryGetValue(slot, out var overridden) &&
            !string.IsNullOrEmpty(overridden))
        {
            return overridden;
        }
        return WardrobeGarmentCatalog.GetDefault(slot).Id;
    }

    public WardrobeGarmentEntry[] BuildPeerGarments(int peerId)
    {
        // Unlike BuildStatePacket, this lists every slot in WardrobeSlots.All order with its
        // effective id, defaults included. A peer with no overrides gets the catalog default in
        // every entry.
        var slots = WardrobeSlots.All;
        var garments = new WardrobeGarmentEntry[slots.Length];
        for (var i = 0; i < slots.Length; i++)
        {
            garments[i] = new WardrobeGarmentEntry
            {
                Slot = slots[i],
                GarmentId = GetGarmentId(peerId, slots[i]),
            };
        }
        return garments;
    }

    // ------------------------------------------------------------------
    // ISnapshotContributor (late join)
    // ------------------------------------------------------------------

    public byte[] WriteSnapshot()
    {
        // The snapshot is the same packet a broadcast sends, so a late joiner applying it through
        // ApplyState ends with the same overrides as broadcast receivers.
        return MessagePackSerializer.Serialize(BuildStatePacket(), MsgPackOpts);
    }

    public void ReadSnapshot(byte[] data)
    {
        ApplyState(MessagePackSerializer.Deserialize<WardrobeStatePacket>(data, MsgPackOpts));
    }

    // ------------------------------------------------------------------
    // Server — request handling
    // ------------------------------------------------------------------

    private void HandleSelectRequest(int peerId, WardrobeSelectGarmentRequestPacket request)
    {
        if (!_isServer)
        {
            // A client-role instance must never mutate shared wardrobe state.
            return;
        }

        // Checks run in order: slot, roster membership, then phase, scene and alive availability.
        // Any failure logs and leaves the store untouched.
        if (!WardrobeSlots.IsValid(request.Slot))
        {
            Log.Warn("Wardrobe", $"Peer {peerId} select rejected: unknown slot '{request.Slot}'");
            return;
        }

        var player = Match.Players.Find(peerId);
        if (player == null)
        {
            Log.Warn("Wardrobe", $"Peer {peerId} select rejected: not in roster");
            return;
        }

        var availability = WorldInteractionPolicy.EvaluateLobbyWardrobe(
            Match.PhaseMachine.Current.Id,
            Match.SceneDirector.CurrentSceneId,
            player.IsAlive);
        if (!availability.IsAllowed)
        {
            Log.Warn("Wardrobe", $"Peer {peerId} select rejected: {availability.Reason}");
            return;
        }

        // This is the effective id, so a stepping request from a peer with no override steps from
        // the slot default.
        var current = GetGarmentId(peerId, request.Slot);
        string next;
        // A non-empty GarmentId takes precedence over Delta, and the catalog entry's Id is what
        // gets stored.
        if (!string.IsNullOrEmpty(request.GarmentId))
        {
            if (!WardrobeGarmentCatalog.TryGet(request.Slot, request.GarmentId, out var garment))
            {
                Log.Warn(
                    "Wardrobe",
                    $"Peer {peerId} select rejected: unknown garment '{request.GarmentId}' in slot '{request.Slot}'");
                return;
            }
            next = garment.Id;  // Direct pick.
        }
        else if (request.Delta != 0)
        {
            // Delta is handed to the catalog together with the current effective id; the catalog
            // decides which garment it lands on.
            next = WardrobeGarmentCatalog.NextId(request.Slot, current, request.Delta);
        }
        else
        {
            // A request with neither a garment id nor a delta does nothing.
            return;
        }

        // Choosing the garment already in effect stores nothing and requests no broadcast. For
        // example, explicitly picking the default when no override exists leaves the peer without
        // an entry.
        if (next == current)
        {
            return;
        }

        if (!_garments.TryGetValue(peerId, out var perSlot))
        {
            perSlot = [];
            _garments[peerId] = perSlot;
        }
        // Switching from an override back to the default stores the default id as an explicit
        // override, so the wire can carry default ids.
        perSlot[request.Slot] = next;

        Log.Info("Wardrobe", $"Peer {peerId} {request.Slot} -> '{next}'");
        Match.ServerStatePublisher.Request(ServerStateChannel.Wardrobe);
    }

    private void HandleExitRequest(int peerId, WardrobeExitRequestPacket _)
    {
        if (!_isServer)
        {
            return;
        }

        // Only a peer that the server holds in an occupancy implementing IWardrobeOccupancy is
        // released. Any other occupancy is left alone.
        if (!Match.WorldObjects.TryGetServerOccupancyForPeer(peerId, out var occupancy) ||
            occupancy is not IWardrobeOccupancy)
        {
            Log.Warn("Wardrobe", $"Peer {peerId} wardrobe exit ignored — peer is not in a wardrobe");
            return;
        }

        occupancy.ServerExitOccupant(peerId, Match.WorldObjects, true);
    }

    // ------------------------------------------------------------------
    // Server — broadcasts
    // ------------------------------------------------------------------

    private void OnPeerDisconnected(int peerId)
    {
        // A peer that never had overrides has nothing stored, so its disconnect triggers no
        // broadcast.
        if (!_garments.Remove(peerId))
        {
            return;
        }

        Match.ServerStatePublisher.Request(ServerStateChannel.Wardrobe);
    }

    private void BroadcastStateNow()
    {
        // Sends the full override state to all peers, then raises Changed locally. GarmentChanged
        // is not raised on this path.
        Services.Transport.BroadcastPacket(BuildStatePacket());
        Changed?.Invoke();
    }

    private WardrobeStatePacket BuildStatePacket()
    {
        // Only stored entries are sent. A peer with an empty inner map is listed with no garments,
        // and a peer with no entry is left out, so receivers drop that peer and fall back to
        // defaults.
        var peers = new WardrobePeerEntry[_garments.Count];
        var i = 0;
        foreach (var peer in _garments)
        {
            var entries = new WardrobeGarmentEntry[peer.Value.Count];
            var k = 0;
            foreach (var slot in peer.Value)
            {
                entries[k++] = new WardrobeGarmentEntry { Slot = slot.Key, GarmentId = slot.Value };
            }
            peers[i++] = new WardrobePeerEntry { PeerId = peer.Key, Garments = entries };
        }
        return new WardrobeStatePacket { Players = peers };
    }

    // ------------------------------------------------------------------
    // Shared apply — host full state path + client read
    // ------------------------------------------------------------------

    private void ApplyState(WardrobeStatePacket packet)
    {
        // Peers the packet no longer lists are dropped.
        var live = new HashSet<int>();
        // Changes are collected first and events raised only after the store is fully updated, so
        // handlers read the final state.
        var changedPeers = new List<(int peerId, string slot, string garmentId)>();

        foreach (var p in packet.Players)
        {
            live.Add(p.PeerId);
            if (!_garments.TryGetValue(p.PeerId, out var perSlot))
            {
                perSlot = [];
                _garments[p.PeerId] = perSlot;
            }

            var seenSlots = new HashSet<string>();
            foreach (var e in p.Garments)
            {
                seenSlots.Add(e.Slot);
                // A slot counts as changed only when it is new or its id differs. An empty id from
                // the packet is stored and reported as empty, while GetGarmentId resolves it to
                // the default.
                if (!perSlot.TryGetValue(e.Slot, out var cur) || cur != e.GarmentId)
                {
                    perSlot[e.Slot] = e.GarmentId;
                    changedPeers.Add((p.PeerId, e.Slot, e.GarmentId));
                }
            }

            // A slot the snapshot no longer names falls back to the default family garment.
            var dropped = new List<string>();
            // For example, if the peer held hat and coat overrides and the packet lists only the
            // hat, the coat entry is removed and reported with the coat default.
            foreach (var slot in perSlot.Keys)
            {
                if (!seenSlots.Contains(slot))
                {
                    dropped.Add(slot);
                }
            }
            foreach (var slot in dropped)
            {
                perSlot.Remove(slot);
                changedPeers.Add((p.PeerId, slot, WardrobeGarmentCatalog.GetDefault(slot).Id));
            }
        }

        // Peers the packet does not list lose all overrides. Each of their stored slots is
        // reported with its default before the peer entry is removed.
        var orphans = new List<int>();
        foreach (var existing in _garments.Keys)
        {
            if (!live.Contains(existing))
            {
                orphans.Add(existing);
            }
        }
        foreach (var orphan in orphans)
        {
            if (_garments.TryGetValue(orphan, out var perSlot))
            {
                foreach (var slot in perSlot.Keys)
                {
                    changedPeers.Add((orphan, slot, WardrobeGarmentCatalog.GetDefault(slot).Id));
                }
            }
            _garments.Remove(orphan);
        }

        // Changed fires on every apply, even when nothing differed, and always before any
        // GarmentChanged call.
        Changed?.Invoke();
        foreach (var change in changedPeers)
        {
            GarmentChanged?.Invoke(change.peerId, change.slot, change.garmentId);
        }
    }
}
