/*
 * Defines the MessagePack contracts for joining a session. The request sends a display name, Steam
 * id and persona name, an auth ticket and a lobby password. The server then answers with either an
 * accepted packet or a rejected packet. The accepted packet carries the assigned peer id and the
 * server's name and description; the rejected packet carries a reason string. All three report the
 * Reliable flag.
 */
using System;
using MessagePack;

namespace ButlersMansion.Network.Protocol.Packets;

[MessagePackObject]
public class HandshakeRequestPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.HandshakeRequest;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    [Key(0)]
    public string DisplayName { get; set; } = string.Empty;

    [Key(1)]
    public ulong SteamId { get; set; }

    [Key(2)]
    public string SteamPersonaName { get; set; } = string.Empty;

    /// <summary>
    /// The Steam auth ticket travels as raw bytes and defaults to an empty array rather than null.
    /// </summary>
    [Key(3)]
    public byte[] SteamAuthTicket { get; set; } = Array.Empty<byte>();

    [Key(4)]
    public string LobbyPassword { get; set; } = string.Empty;
}

[MessagePackObject]
public class HandshakeAcceptedPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.HandshakeAccepted;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    /// <summary>
    /// Tells the joining client which peer id the server gave it.
    /// </summary>
    [Key(0)]
    public int AssignedPeerId { get; set; }

    [Key(1)]
    public string ServerName { get; set; } = string.Empty;

    [Key(2)]
    public string ServerDescription { get; set; } = string.Empty;
}

[MessagePackObject]
public class ConnectionRejectedPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.ConnectionRejected;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    /// <summary>
    /// The reason is free text, not a code, so receivers can only display it.
    /// </summary>
    [Key(0)]
    public string Reason { get; set; } = string.Empty;
}
