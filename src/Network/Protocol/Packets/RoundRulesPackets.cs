using System;
using MessagePack;

namespace ButlersMansion.Network.Protocol.Packets;

/// <summary>
/// A body left by a kill; position and yaw are per-axis floats, and Garments is what the victim
/// wore.
/// </summary>
[MessagePackObject]
public class BodyStateEntry
{
    [Key(0)] public int BodyId { get; set; }
    [Key(1)] public int VictimPeerId { get; set; }
    [Key(2)] public float X { get; set; }
    [Key(3)] public float Y { get; set; }
    [Key(4)] public float Z { get; set; }
    [Key(5)] public float Yaw { get; set; }
    [Key(6)] public WardrobeGarmentEntry[] Garments { get; set; } = Array.Empty<WardrobeGarmentEntry>();
}

[MessagePackObject]
public class VoteStateEntry
{
    [Key(0)] public int VoterPeerId { get; set; }
    [Key(1)] public int TargetPeerId { get; set; }
}

[MessagePackObject]
public class RoundRulesStatePacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.RoundRulesState;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    [Key(0)]
    public BodyStateEntry[] Bodies { get; set; } = Array.Empty<BodyStateEntry>();

    [Key(1)]
    public int VoteCount { get; set; }

    [Key(2)]
    public int EligibleVoteCount { get; set; }

    [Key(3)]
    public string StatusMessage { get; set; } = string.Empty;

    /// <summary>
    /// Winner and MeetingState are the byte values of their enums.
    /// </summary>
    [Key(4)]
    public byte Winner { get; set; }

    [Key(5)]
    public bool RoundStarted { get; set; }

    [Key(6)]
    public byte MeetingState { get; set; }

    /// <summary>
    /// Time left in the current state when the packet was built; clients count down from arrival.
    /// </summary>
    [Key(7)]
    public uint StateRemainingMs { get; set; }

    [Key(8)]
    public VoteStateEntry[] Votes { get; set; } = Array.Empty<VoteStateEntry>();
}

[MessagePackObject]
public class KillRequestPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.KillRequest;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    [Key(0)]
    public int TargetPeerId { get; set; }
}

/// <summary>
/// Carries no fields; the id alone asks the server to ring the meeting bell.
/// </summary>
[MessagePackObject]
public class BellMeetingRequestPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.BellMeetingRequest;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;
}

[MessagePackObject]
public class KillCooldownPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.KillCooldown;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    /// <summary>
    /// 0 means no cooldown.
    /// </summary>
    [Key(0)]
    public uint RemainingMs { get; set; }
}

[MessagePackObject]
public class BodyInspectionRequestPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.BodyInspectionRequest;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    [Key(0)]
    public int BodyId { get; set; }

    /// <summary>
    /// The inspector's pose sample; without one the server uses its latest position for the peer.
    /// </summary>
    [Key(1)]
    public PlayerActionTransform? Movement { get; set; }
}

[MessagePackObject]
public class BodyInspectionResultPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.BodyInspectionResult;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    [Key(0)]
    public int BodyId { get; set; }

    [Key(1)]
    public int VictimPeerId { get; set; }

    [Key(2)]
    public string VictimName { get; set; } = string.Empty;

    /// <summary>
    /// The two death-time fields are meaningful only when this is true.
    /// </summary>
    [Key(3)]
    public bool HasEstimatedDeathTime { get; set; }

    /// <summary>
    /// Milliseconds since the round started.
    /// </summary>
    [Key(4)]
    public uint EstimatedDeathTimeRoundMs { get; set; }

    /// <summary>
    /// Plus or minus this many milliseconds around the estimate.
    /// </summary>
    [Key(5)]
    public uint DeathTimeUncertaintyMs { get; set; }

    /// <summary>
    /// Cause is meaningful only when this is true.
    /// </summary>
    [Key(6)]
    public bool HasCause { get; set; }

    [Key(7)]
    public byte Cause { get; set; }

    [Key(8)]
    public string Summary { get; set; } = string.Empty;
}
