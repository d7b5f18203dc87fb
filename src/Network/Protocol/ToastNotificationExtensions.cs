/*
 * Adds extension methods on INetTransport that show a toast notification either to one peer or to
 * every peer. Both build the same packet through one private helper and differ only in the
 * transport call they make. Callers may leave out the duration, position and icon: these default
 * to 2 seconds, position 0 and an empty icon path.
 */
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Network.Transport;

namespace ButlersMansion.Network.Protocol;

public static class ToastNotificationExtensions
{
    public static void SendToast(
        this INetTransport transport,
        int peerId,
        string title,
        string message,
        float durationSeconds = 2f,
        byte position = 0,
        string iconPath = ""
    )
    {
        // Sends to a single peer by id; BroadcastToast builds the same packet but passes it to
        // BroadcastPacket instead.
        transport.SendPacket(peerId, CreatePacket(title, message, durationSeconds, position, iconPath));
    }

    public static void BroadcastToast(
        this INetTransport transport,
        string title,
        string message,
        float durationSeconds = 2f,
        byte position = 0,
        string iconPath = ""
    )
    {
        transport.BroadcastPacket(CreatePacket(title, message, durationSeconds, position, iconPath));
    }

    private static ToastNotificationPacket CreatePacket(
        string title,
        string message,
        float durationSeconds,
        byte position,
        string iconPath
    )
    {
        // Both send paths share this builder, so a field added to the toast packet needs setting
        // only here.
        return new ToastNotificationPacket
        {
            Title = title,
            Message = message,
            DurationSeconds = durationSeconds,
            Position = position,
            IconPath = iconPath,
        };
    }
}
