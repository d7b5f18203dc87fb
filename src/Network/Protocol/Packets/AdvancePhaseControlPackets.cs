/*
 * Declares three MessagePack packets: an empty reliable phase-advance request, an unsequenced
 * footstep request with clip index and movement mode, and a reliable vote naming a target peer. Id
 * and Flag are ignored members, so only keyed fields are serialized.
 */
using MessagePack;

namespace ButlersMansion.Network.Protocol.Packets;

[MessagePackObject]
public class AdvancePhaseRequestPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.AdvancePhaseRequest;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;
}

[MessagePackObject]
public class FootstepRequestPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.FootstepRequest;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Unsequenced;

    [Key(0)]
    public int ClipIndex { get; set; }

    [Key(1)]
    public PawnMovementMode MovementMode { get; set; }
}

[MessagePackObject]
public class VoteCastPacket : IPacket
{
    /// <summary>
    /// TargetPeerId starts at this value, so a vote sent without a target carries -1.
    /// </summary>
    public const int SkipVote = -1;

    [IgnoreMember]
    PacketId IPacket.Id => PacketId.VoteCast;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    [Key(0)]
    public int TargetPeerId { get; set; } = SkipVote;
}
