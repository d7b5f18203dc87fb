/*
 * Holds one peer's pose for network sync: position, yaw and pitch, crouch and movement flags,
 * locomotion blend values, and a view origin and forward vector, written by MessagePack under
 * integer keys 0 to 16.
 */
using MessagePack;

namespace ButlersMansion.Network.Protocol.Packets;

[MessagePackObject]
public class TransformEntry
{
    /// <summary>
    /// Both ends must agree on these key numbers, because MessagePack matches fields by key.
    /// </summary>
    [Key(0)] public int PeerId { get; set; }
    [Key(1)] public float X { get; set; }
    [Key(2)] public float Y { get; set; }
    [Key(3)] public float Z { get; set; }
    [Key(4)] public float Yaw { get; set; }
    [Key(5)] public float Pitch { get; set; }
    [Key(6)] public bool IsCrouching { get; set; }
    [Key(7)] public PawnMovementMode MovementMode { get; set; }
    [Key(8)] public bool IsMovingOnFloor { get; set; }
    [Key(9)] public float LocomotionBlendX { get; set; }
    [Key(10)] public float LocomotionBlendY { get; set; }
    [Key(11)] public float ViewOriginX { get; set; }
    [Key(12)] public float ViewOriginY { get; set; }
    [Key(13)] public float ViewOriginZ { get; set; }
    [Key(14)] public float ViewForwardX { get; set; }
    [Key(15)] public float ViewForwardY { get; set; }
    /// <summary>
    /// The forward vector defaults to (0, 0, -1) rather than all zeros, so an unset entry still has
    /// a nonzero direction.
    /// </summary>
    [Key(16)] public float ViewForwardZ { get; set; } = -1f;
}
