using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Match.Chat;

/// <summary>
/// Wire values of <see cref="ChatMessagePacket.Channel"/> as the server sends them: the living
/// talk on Main, which everyone reads; the dead talk on Dead, which only the dead read.
/// </summary>
internal static class ChatChannel
{
    public const byte Main = ChatMessagePacket.ChannelAll;
    public const byte Dead = ChatMessagePacket.ChannelDead;
}
