using System;
using MessagePack;

namespace ButlersMansion.Network.Protocol.Packets;

/// <summary>
/// One roster row as clients see it; roles and Steam ids are not part of it.
/// </summary>
[MessagePackObject]
public class MatchPlayerEntry
{
    [Key(0)] public int PeerId { get; set; }
    [Key(1)] public string DisplayName { get; set; } = string.Empty;
    [Key(2)] public bool IsLeader { get; set; }
    [Key(3)] public bool IsReady { get; set; }
    [Key(4)] public bool IsAlive { get; set; }
}

[MessagePackObject]
public class MatchPlayersStatePacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.MatchPlayersState;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    /// <summary>
    /// The whole roster; the receiver replaces its list with it.
    /// </summary>
    [Key(0)]
    public MatchPlayerEntry[] Players { get; set; } = Array.Empty<MatchPlayerEntry>();

    [Key(1)]
    public int LeaderPeerId { get; set; }
}

[MessagePackObject]
public class SetReadyPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.SetReady;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    /// <summary>
    /// The absolute ready value, not a toggle.
    /// </summary>
    [Key(0)]
    public bool IsReady { get; set; }
}

[MessagePackObject]
public class RoleGrantPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.RoleGrant;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    /// <summary>
    /// The receiving player's own role, sent as the Role enum's byte value.
    /// </summary>
    [Key(0)]
    public byte Role { get; set; }
}

[MessagePackObject]
public class MatchPhaseChangedPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.MatchPhaseChanged;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    [Key(0)]
    public byte Phase { get; set; }

    /// <summary>
    /// The entered phase's own state bytes, as its WriteState returns them.
    /// </summary>
    [Key(1)]
    public byte[] State { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// Carries no fields; the id alone asks the server to return the lobby to the Prepare phase.
/// </summary>
[MessagePackObject]
public class ResetToPrepareRequestPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.ResetToPrepareRequest;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;
}

[MessagePackObject]
public class MatchSceneLoadRequestPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.MatchSceneLoadRequest;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    /// <summary>
    /// Starts at 1 and only increases, so clients can drop requests older than the one they have.
    /// </summary>
    [Key(0)]
    public int TransitionId { get; set; }

    [Key(1)]
    public byte Scene { get; set; }

    /// <summary>
    /// A res:// project path.
    /// </summary>
    [Key(2)]
    public string Path { get; set; } = string.Empty;
}

[MessagePackObject]
public class MatchSceneLoadedPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.MatchSceneLoaded;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    [Key(0)]
    public int TransitionId { get; set; }

    /// <summary>
    /// False reports a failed load; it still counts as the peer's reply.
    /// </summary>
    [Key(1)]
    public bool Loaded { get; set; }
}

[MessagePackObject]
public class MatchSceneLoadCompletePacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.MatchSceneLoadComplete;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    [Key(0)]
    public int TransitionId { get; set; }

    [Key(1)]
    public byte Scene { get; set; }
}

[MessagePackObject]
public class MapSelectionStatePacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.MapSelectionState;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    /// <summary>
    /// An empty id leaves the receiver's selection unchanged.
    /// </summary>
    [Key(0)]
    public string MapId { get; set; } = string.Empty;
}
