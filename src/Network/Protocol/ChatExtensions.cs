using System;
using ButlersMansion.Network.Transport;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Network.Protocol;

/// <summary>
/// Typed chat send helpers over the existing transport surface, so callers don't hand-roll
/// <see cref="ChatMessagePacket"/> construction. They reuse the existing transport send
/// helpers, adding no new transport API.
/// </summary>
public static class ChatExtensions
{
    /// <summary>Server-authored system message to all connected peers.</summary>
    public static void BroadcastChatSystem(this INetTransport transport, string body)
    {
        transport.BroadcastPacket(CreatePacket(ChatMessagePacket.KindSystem, 0, string.Empty, body, ChatMessagePacket.ChannelAll));
    }

    /// <summary>Server-authored broadcast announcement.</summary>
    public static void BroadcastChatAnnouncement(this INetTransport transport, string body)
    {
        transport.BroadcastPacket(CreatePacket(ChatMessagePacket.KindAnnouncement, 0, string.Empty, body, ChatMessagePacket.ChannelAll));
    }

    /// <summary>Server-rebroadcast player chat to all connected peers (server path).</summary>
    public static void BroadcastChatPlayer(this INetTransport transport,
        int senderPeerId, string senderName, string body, byte channel = ChatMessagePacket.ChannelAll)
    {
        // The channel defaults to 0, while SendChatPlayer requires callers to pass it explicitly.
        transport.BroadcastPacket(CreatePacket(ChatMessagePacket.KindPlayer, senderPeerId, senderName, body, channel));
    }

    /// <summary>Send a player chat message addressed to a specific peer.</summary>
    public static void SendChatPlayer(this INetTransport transport,
        int recipientPeerId, int senderPeerId, string senderName, string body, byte channel)
    {
        transport.SendPacket(recipientPeerId, CreatePacket(
            ChatMessagePacket.KindPlayer, senderPeerId, senderName, body, channel));
    }

    /// <summary>Client->server chat send request.</summary>
    public static void SendChatRequest(this INetTransport transport, string body)
    {
        // The client sends only the body; the sender's id and name are not part of this request.
        transport.SendPacketToServer(new ChatSendRequestPacket { Body = body });
    }

    /// <summary>
    /// The kind byte is 0 for system, 1 for player and 2 for announcement, as used by the helpers
    /// above; system and announcement messages carry sender 0, an empty name and channel 0.
    /// </summary>
    private static ChatMessagePacket CreatePacket(byte kind, int senderPeerId,
        string senderName, string body, byte channel)
    {
        return new ChatMessagePacket
        {
            Kind = kind,
            SenderPeerId = senderPeerId,
            SenderName = senderName,
            Body = body,
            Channel = channel,
            ServerTimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
    }
}
