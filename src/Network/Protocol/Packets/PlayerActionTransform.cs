using MessagePack;

namespace ButlersMansion.Network.Protocol.Packets;

/// <summary>
/// The client's own pose sample sent with an action, so the server can check the action against
/// where the player stood when taking it.
/// </summary>
[MessagePackObject]
public class PlayerActionTransform
{
    /// <summary>
    /// The PlayerTransformPacket Sequence the sample belongs to.
    /// </summary>
    [Key(0)] public uint Sequence { get; set; }

    /// <summary>
    /// Null when the client had no sample to send.
    /// </summary>
    [Key(1)] public TransformEntry? Sample { get; set; }
}
