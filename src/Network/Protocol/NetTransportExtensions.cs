/*
 * Extension methods on INetTransport that send a typed packet and report what happened as a
 * PacketSendResult. Each Try method first asks PacketSendPolicy to prepare the packet into bytes
 * and a delivery mode, then labels the result with a destination. If preparation fails, it logs
 * and returns without touching the transport. Otherwise it hands the bytes to the matching raw
 * send call (one peer, broadcast or server) and merges the raw outcome into the packet result.
 * Failures at either stage are logged as one warning line, and the void wrappers simply drop the
 * result.
 */
using ButlersMansion.Network.Transport;
using Log = ButlersMansion.Core.Logging.Log;

namespace ButlersMansion.Network.Protocol;

public static class NetTransportExtensions
{
    /// <summary>
    /// The void wrappers still log any failure through their Try counterpart, but the caller cannot
    /// tell whether the send worked.
    /// </summary>
    public static void SendPacket(this INetTransport service, int peerId, IPacket packet) =>
        service.TrySendPacket(peerId, packet);

    public static void BroadcastPacket(this INetTransport service, IPacket packet) =>
        service.TryBroadcastPacket(packet);

    public static void SendPacketToServer(this INetTransport service, IPacket packet) =>
        service.TrySendPacketToServer(packet);

    public static PacketSendResult TrySendPacket(
        this INetTransport service,
        int peerId,
        IPacket packet
    )
    {
        PacketSendPreparation preparation = PacketSendPolicy.Prepare(packet);
        // This label appears in the failure warning, e.g. "destination=peer 7" when peerId is 7.
        PacketSendResult packetResult = preparation.Result.WithDestination(
            $"peer {peerId}"
        );

        // The transport is never called when preparation fails, so the returned result reflects
        // the policy's failure only.
        if (!preparation.Succeeded)
        {
            LogPacketSendFailure(packetResult);
            return packetResult;
        }

        packetResult = ApplyRawSendResult(
            packetResult,
            service.TrySendRaw(peerId, preparation.Data, preparation.DeliveryMode)
        );
        // Only failures are logged; a successful send stays silent.
        if (!packetResult.Succeeded)
            LogPacketSendFailure(packetResult);
        return packetResult;
    }

    public static PacketSendResult TryBroadcastPacket(this INetTransport service, IPacket packet)
    {
        PacketSendPreparation preparation = PacketSendPolicy.Prepare(packet);
        PacketSendResult packetResult = preparation.Result.WithDestination("broadcast");

        if (!preparation.Succeeded)
        {
            LogPacketSendFailure(packetResult);
            return packetResult;
        }

        packetResult = ApplyRawSendResult(
            packetResult,
            service.TryBroadcastRaw(preparation.Data, preparation.DeliveryMode)
        );
        if (!packetResult.Succeeded)
            LogPacketSendFailure(packetResult);
        return packetResult;
    }

    public static PacketSendResult TrySendPacketToServer(
        this INetTransport service,
        IPacket packet
    )
    {
        PacketSendPreparation preparation = PacketSendPolicy.Prepare(packet);
        PacketSendResult packetResult = preparation.Result.WithDestination("server");

        if (!preparation.Succeeded)
        {
            LogPacketSendFailure(packetResult);
            return packetResult;
        }

        packetResult = ApplyRawSendResult(
            packetResult,
            service.TrySendRawToServer(preparation.Data, preparation.DeliveryMode)
        );
        if (!packetResult.Succeeded)
            LogPacketSendFailure(packetResult);
        return packetResult;
    }

    /// <summary>
    /// Both branches carry the attempted and successful peer counts, so even a failed broadcast can
    /// report something like recipients=2/3.
    /// </summary>
    private static PacketSendResult ApplyRawSendResult(
        PacketSendResult packetResult,
        RawSendResult rawResult
    )
    {
        if (rawResult.Succeeded)
            return packetResult.WithTransportSuccess(
                rawResult.AttemptedPeers,
                rawResult.SuccessfulPeers
            );

        return packetResult.WithTransportFailure(
            MapFailureReason(rawResult.FailureReason),
            rawResult.TransportError,
            rawResult.Message,
            rawResult.AttemptedPeers,
            rawResult.SuccessfulPeers
        );
    }

    /// <summary>
    /// Raw reasons not listed here, including any added later, fall back to TransportError instead
    /// of throwing.
    /// </summary>
    private static PacketSendFailureReason MapFailureReason(RawSendFailureReason reason) =>
        reason switch
        {
            RawSendFailureReason.Oversized => PacketSendFailureReason.Oversized,
            RawSendFailureReason.InvalidState => PacketSendFailureReason.InvalidState,
            RawSendFailureReason.UnknownPeer => PacketSendFailureReason.UnknownPeer,
            RawSendFailureReason.NoServerPeer => PacketSendFailureReason.NoServerPeer,
            _ => PacketSendFailureReason.TransportError,
        };

    /// <summary>
    /// One warning line per failure, holding every field needed to diagnose it, including size
    /// against the limit and recipient counts.
    /// </summary>
    private static void LogPacketSendFailure(PacketSendResult result)
    {
        Log.Warn(
            "Network",
            $"Packet send failed: packet={result.PacketType} id={result.PacketId} "
                + $"flag={result.Flag} destination={result.Destination} "
                + $"size={result.SizeBytes}/{result.MaxBytes} "
                + $"recipients={result.SuccessfulRecipients}/{result.AttemptedRecipients} "
                + $"reason={result.FailureReason} error={FormatError(result.TransportError)} detail={result.Detail}"
        );
    }

    /// <summary>
    /// Godot.Error.Ok is printed as "-", so failures that carry no engine error do not read as
    /// "error=Ok".
    /// </summary>
    private static string FormatError(Godot.Error error) =>
        error == Godot.Error.Ok ? "-" : error.ToString();
}
