/*
 * Defines the MessagePack contracts for the remote console. The request carries a sequence number
 * and a command string. The response carries a sequence number, a success flag and output lines. A
 * separate packet carries a server console message with a severity byte, a source and text. All
 * three report the Reliable flag.
 */
using System;
using MessagePack;

namespace ButlersMansion.Network.Protocol.Packets;

[MessagePackObject]
public class ConsoleCommandRequestPacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.ConsoleCommandRequest;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    /// <summary>
    /// MessagePack keys are positional, so renumbering or reusing a key changes the wire format and
    /// breaks peers that still expect the old layout.
    /// </summary>
    [Key(0)]
    public uint Sequence { get; set; }

    [Key(1)]
    public string Command { get; set; } = string.Empty;
}

[MessagePackObject]
public class ConsoleCommandResponsePacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.ConsoleCommandResponse;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    [Key(0)]
    public uint Sequence { get; set; }

    [Key(1)]
    public bool Success { get; set; }

    [Key(2)]
    public string[] Lines { get; set; } = Array.Empty<string>();
}

[MessagePackObject]
public class ServerConsoleMessagePacket : IPacket
{
    [IgnoreMember]
    PacketId IPacket.Id => PacketId.ServerConsoleMessage;

    [IgnoreMember]
    PacketFlag IPacket.Flag => PacketFlag.Reliable;

    [Key(0)]
    public byte Severity { get; set; }

    /// <summary>
    /// Defaults to "Server" when the sender leaves it unset.
    /// </summary>
    [Key(1)]
    public string Source { get; set; } = "Server";

    [Key(2)]
    public string Message { get; set; } = string.Empty;
}
