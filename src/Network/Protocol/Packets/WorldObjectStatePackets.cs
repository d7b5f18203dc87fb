/*
 * Defines reliable state packets for world objects keyed by a string ObjectId. Doors, lamps and
 * light switch knobs each carry one open or on flag. Occupancy spots and barrels carry an occupant
 * peer id and an optional exit pose, and WorldObjectEventPacket pairs an ObjectId with an event
 * key string. Id and Flag are ignored members, so only the data fields are serialized.
 */
using MessagePack;

namespace ButlersMansion.Network.Protocol.Packets;

[MessagePackObject]
public class DoorStatePacket : IWorldObjectStatePacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.DoorState;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    /// <summary>
    /// Defaults to an empty string, so a fresh packet never carries a null id.
    /// </summary>
    [Key(0)]
    public string ObjectId { get; set; } = string.Empty;

    [Key(1)]
    public bool IsOpen { get; set; }
}

[MessagePackObject]
public class LampStatePacket : IWorldObjectStatePacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.LampState;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    [Key(0)]
    public string ObjectId { get; set; } = string.Empty;

    [Key(1)]
    public bool IsOn { get; set; }
}

[MessagePackObject]
public class LightSwitchKnobStatePacket : IWorldObjectStatePacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.LightSwitchKnobState;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    [Key(0)]
    public string ObjectId { get; set; } = string.Empty;

    [Key(1)]
    public bool IsOn { get; set; }
}

[MessagePackObject]
public class OccupancySpotStatePacket : IPlayerOccupancyExitStatePacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.OccupancySpotState;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    [Key(0)]
    public string ObjectId { get; set; } = string.Empty;

    [Key(1)]
    public int OccupantPeerId { get; set; }

    /// <summary>
    /// HasExitPose marks whether the Exit fields below hold a pose. The fields are serialized
    /// either way, because MessagePack writes every keyed member.
    /// </summary>
    [Key(2)]
    public bool HasExitPose { get; set; }

    [Key(3)]
    public float ExitX { get; set; }

    [Key(4)]
    public float ExitY { get; set; }

    [Key(5)]
    public float ExitZ { get; set; }

    [Key(6)]
    public float ExitYaw { get; set; }

    [Key(7)]
    public float ExitPitch { get; set; }

    [Key(8)]
    public bool ExitIsCrouching { get; set; }
}

[MessagePackObject]
public class BarrelStatePacket : IPlayerOccupancyExitStatePacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.BarrelState;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    [Key(0)]
    public string ObjectId { get; set; } = string.Empty;

    [Key(1)]
    public int OccupantPeerId { get; set; }

    [Key(2)]
    public bool HasExitPose { get; set; }

    [Key(3)]
    public float ExitX { get; set; }

    [Key(4)]
    public float ExitY { get; set; }

    [Key(5)]
    public float ExitZ { get; set; }

    [Key(6)]
    public float ExitYaw { get; set; }

    [Key(7)]
    public float ExitPitch { get; set; }

    [Key(8)]
    public bool ExitIsCrouching { get; set; }

    /// <summary>
    /// Keys 0 to 8 match OccupancySpotStatePacket in the same order, and IsPeeking adds key 9.
    /// </summary>
    [Key(9)]
    public bool IsPeeking { get; set; }
}

[MessagePackObject]
public class WorldObjectEventPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.WorldObjectEvent;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    [Key(0)]
    public string ObjectId { get; set; } = string.Empty;

    /// <summary>
    /// EventKey is an open string, so sender and receiver must agree on its values.
    /// </summary>
    [Key(1)]
    public string EventKey { get; set; } = string.Empty;
}
