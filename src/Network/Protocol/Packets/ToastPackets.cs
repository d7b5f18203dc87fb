using MessagePack;

namespace ButlersMansion.Network.Protocol.Packets;

[MessagePackObject]
public class ToastNotificationPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.ToastNotification;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    [Key(0)]
    public string Title { get; set; } = string.Empty;

    [Key(1)]
    public string Message { get; set; } = string.Empty;

    [Key(2)]
    public float DurationSeconds { get; set; }

    /// <summary>
    /// Raw byte; the client maps it to a screen corner, with 0 and unknown values meaning bottom
    /// left.
    /// </summary>
    [Key(3)]
    public byte Position { get; set; }

    /// <summary>
    /// An empty string means the toast has no icon.
    /// </summary>
    [Key(4)]
    public string IconPath { get; set; } = string.Empty;
}
