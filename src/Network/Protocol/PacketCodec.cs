using System;
using MessagePack;
using Godot;

namespace ButlersMansion.Network.Protocol;

/// <summary>
/// Serialize/deserialize packets to/from byte[] for transport.
///
/// Wire format: [1 byte PacketId][MessagePack payload]
///
/// We hand-roll the envelope rather than using MessagePackSerializer.SerializeUnsafe
/// with a union, because unions force a fixed type at deserialize time — and our
/// whole point is dispatching to whatever concrete packet came in.
/// </summary>
public static class PacketCodec
{
    private static readonly MessagePackSerializerOptions Options = MessagePack.Resolvers.StandardResolver.Options
        .WithSecurity(MessagePackSecurity.UntrustedData);

    public static byte[] Encode(IPacket packet)
    {
        byte[] body = MessagePackSerializer.Serialize(packet.GetType(), packet, Options);
        // One extra leading byte holds the PacketId, e.g. a 10-byte body gives an 11-byte buffer.
        byte[] buffer = new byte[1 + body.Length];
        // The id is truncated to one byte, so only ids 0 to 255 survive the round trip.
        buffer[0] = (byte)packet.Id;
        System.Buffer.BlockCopy(body, 0, buffer, 1, body.Length);
        return buffer;
    }

    public static IPacket Decode(byte[] data)
    {
        // An empty array has no id byte; the throw is caught by the bus and counted as a decode
        // failure.
        if (data.Length < 1) throw new InvalidOperationException("Empty packet");

        var id = (PacketId)data[0];
        Type t = PacketRegistry.Resolve(id);
        // Skips the id byte without copying; a 1-byte packet yields an empty body.
        var bodyOnly = new ReadOnlyMemory<byte>(data, 1, data.Length - 1);
        return (IPacket)MessagePackSerializer.Deserialize(t, bodyOnly, Options);
    }
}
