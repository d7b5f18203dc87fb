using MessagePack;

namespace ButlersMansion.Network.Protocol.Packets
{
    /// <summary>
    /// Wire-shape for one gramophone-state publish: the object id and
    /// whether it is currently playing.
    /// </summary>
    [MessagePackObject]
    public class GramophoneStatePacket : IWorldObjectStatePacket, IPacket
    {
        [IgnoreMember]
        PacketId IPacket.Id => PacketId.GramophoneState;

        [IgnoreMember]
        PacketFlag IPacket.Flag => PacketFlag.Reliable;

        [Key(0)] public string ObjectId { get; set; } = string.Empty;
        [Key(1)] public bool IsPlaying { get; set; }
    }
}
