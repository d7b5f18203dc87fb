/*
 * Holds interaction counters and the last reject reason and object id, seen from the server and
 * client sides, and merges two such snapshots into one. Merge treats a snapshot whose HasMatch is
 * false as empty and returns the other one unchanged. When both have a match, it ORs the side
 * flags, sums the counters, and takes each last-reject field from the second snapshot if it
 * counted any rejects, otherwise from the first.
 */
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Match.World;

public readonly record struct InteractionDiagnosticsSnapshot(
    bool HasMatch,
    bool HasServer,
    bool HasClient,
    ulong ServerTapAccepts,
    ulong ServerHoldAccepts,
    ulong ServerMenuTapAccepts,
    ulong ServerRejects,
    InteractionRejectReason LastServerRejectReason,
    string LastServerRejectObjectId,
    ulong ClientRejectsReceived,
    InteractionRejectReason LastClientRejectReason,
    string LastClientRejectObjectId)
{
    public static InteractionDiagnosticsSnapshot Merge(
        InteractionDiagnosticsSnapshot first,
        InteractionDiagnosticsSnapshot second)
    {
        // The counters of a snapshot without a match are dropped even if they are nonzero.
        if (!first.HasMatch)
        {
            return second;
        }

        if (!second.HasMatch)
        {
            return first;
        }

        // The sums use ulong arithmetic, which wraps on overflow in the default unchecked context.
        return new InteractionDiagnosticsSnapshot(
            true,
            first.HasServer || second.HasServer,
            first.HasClient || second.HasClient,
            first.ServerTapAccepts + second.ServerTapAccepts,
            first.ServerHoldAccepts + second.ServerHoldAccepts,
            first.ServerMenuTapAccepts + second.ServerMenuTapAccepts,
            first.ServerRejects + second.ServerRejects,
            SelectLatestRejectReason(
                first.ServerRejects,
                first.LastServerRejectReason,
                second.ServerRejects,
                second.LastServerRejectReason),
            SelectLatestString(
                first.ServerRejects,
                first.LastServerRejectObjectId,
                second.ServerRejects,
                second.LastServerRejectObjectId),
            first.ClientRejectsReceived + second.ClientRejectsReceived,
            SelectLatestRejectReason(
                first.ClientRejectsReceived,
                first.LastClientRejectReason,
                second.ClientRejectsReceived,
                second.LastClientRejectReason),
            SelectLatestString(
                first.ClientRejectsReceived,
                first.LastClientRejectObjectId,
                second.ClientRejectsReceived,
                second.LastClientRejectObjectId));
    }

    private static InteractionRejectReason SelectLatestRejectReason(
        ulong firstCount,
        InteractionRejectReason first,
        ulong secondCount,
        InteractionRejectReason second)
    {
        // Second wins whenever its count is above zero, so Merge(a, b) and Merge(b, a) can report
        // different reasons; for example, first 3 rejects with reason A and second 0 gives A, and
        // both 0 gives None.
        if (secondCount > 0)
        {
            return second;
        }

        return firstCount > 0
            ? first
            : InteractionRejectReason.None;
    }

    private static string SelectLatestString(
        ulong firstCount,
        string first,
        ulong secondCount,
        string second)
    {
        // Same rule for object ids, yielding an empty string when neither count is nonzero.
        if (secondCount > 0)
        {
            return second;
        }

        return firstCount > 0
            ? first
            : string.Empty;
    }
}
