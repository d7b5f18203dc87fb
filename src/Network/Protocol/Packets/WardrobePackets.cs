/*
 * Defines the wire shapes for wardrobe loadouts: a garment entry is a slot string and an id
 * string, a peer entry ties a garment list to one peer id, and the state packet carries a list of
 * peer entries. The select and exit requests go from client to server, and all four packets are
 * sent reliably.
 */
using System;
using MessagePack;

namespace ButlersMansion.Network.Protocol.Packets
{
    /// <summary>
    /// Wire-shape for one garment within a player's wardrobe loadout
    /// (key 0 = slot string, key 1 = id string).
    /// </summary>
    [MessagePackObject]
    public class WardrobeGarmentEntry
    {
        [Key(0)] public string Slot { get; set; } = string.Empty;
        [Key(1)] public string GarmentId { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class WardrobePeerEntry
    {
        [Key(0)] public int PeerId { get; set; }
        /// <summary>
        /// Defaults to an empty array rather than null, so a peer with no garments serializes as an
        /// empty list.
        /// </summary>
        [Key(1)] public WardrobeGarmentEntry[] Garments { get; set; } = Array.Empty<WardrobeGarmentEntry>();
    }

    [MessagePackObject]
    public class WardrobeStatePacket : IPacket
    {
        [IgnoreMember]
        PacketId IPacket.Id => PacketId.WardrobeState;

        [IgnoreMember]
        PacketFlag IPacket.Flag => PacketFlag.Reliable;

        [Key(0)] public WardrobePeerEntry[] Players { get; set; } = Array.Empty<WardrobePeerEntry>();
    }

    // Wardrobe: per-peer garment loadout, the client→server
    // slot-cycle request, and the matching exit request.

    [MessagePackObject]
    public class WardrobeSelectGarmentRequestPacket : IPacket
    {
        [IgnoreMember]
        PacketId IPacket.Id => PacketId.WardrobeSelectGarmentRequest;

        [IgnoreMember]
        PacketFlag IPacket.Flag => PacketFlag.Reliable;

        /// <summary>
        /// Both strings default to empty, so a newly built request never holds null.
        /// </summary>
        [Key(0)] public string Slot { get; set; } = string.Empty;
        [Key(1)] public string GarmentId { get; set; } = string.Empty;
        [Key(2)] public int Delta { get; set; }
    }

    /// <summary>
    /// Carries no fields; the packet id alone is the request.
    /// </summary>
    [MessagePackObject]
    public class WardrobeExitRequestPacket : IPacket
    {
        [IgnoreMember]
        PacketId IPacket.Id => PacketId.WardrobeExitRequest;

        [IgnoreMember]
        PacketFlag IPacket.Flag => PacketFlag.Reliable;
    }
}
