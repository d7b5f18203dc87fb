/*
 * Two voice packets, both sent unsequenced. The request holds a sequence number, payload and
 * transmit level. The other holds a sender peer id, sequence, payload, a gain in decibels and a
 * low-pass cutoff in hertz.
 */
using MessagePack;

namespace ButlersMansion.Network.Protocol.Packets;

[MessagePackObject]
public class VoiceFrameRequestPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.VoiceFrameRequest;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Unsequenced;

    [Key(0)]
    public uint Sequence { get; set; }

    /// <summary>
    /// An empty array by default, so a new packet never has a null payload.
    /// </summary>
    [Key(1)]
    public byte[] Payload { get; set; } = System.Array.Empty<byte>();

    /// <summary>
    /// The frame's loudness as sent, 0..255 for 0..1 (VoiceLevelCodec).
    /// </summary>
    [Key(2)]
    public byte TransmitLevel { get; set; }
}

[MessagePackObject]
public class VoiceFramePacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.VoiceFrame;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Unsequenced;

    [Key(0)]
    public int SenderPeerId { get; set; }

    [Key(1)]
    public uint Sequence { get; set; }

    [Key(2)]
    public byte[] Payload { get; set; } = System.Array.Empty<byte>();

    /// <summary>
    /// Being an sbyte, the gain is limited to -128..127 dB.
    /// </summary>
    [Key(3)]
    public sbyte GainDb { get; set; }

    /// <summary>
    /// Being a ushort, the cutoff is limited to 0..65535 Hz.
    /// </summary>
    [Key(4)]
    public ushort LowPassCutoffHz { get; set; }
}
