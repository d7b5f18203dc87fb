/*
 * Counts transform replication events for one side and exposes them as immutable snapshots that
 * can be combined. TransformReplicationDiagnostics holds running counters and last-seen values
 * that its Record methods update. CreateSnapshot copies those into a
 * TransformReplicationDiagnosticsSnapshot together with peer and sample counts that the caller
 * supplies, clamped at zero. Merge sums two snapshots' counters and takes each last value from the
 * second snapshot when that snapshot counted any matching event, otherwise from the first. A
 * snapshot whose HasMatch is false stands for no data, and Merge passes over it.
 */
using System;

namespace ButlersMansion.Match.Replication;

/// <summary>
/// A default instance has HasMatch false and every counter at zero, which Merge treats as an empty
/// side.
/// </summary>
public readonly record struct TransformReplicationDiagnosticsSnapshot(
    bool HasMatch,
    bool HasServer,
    bool HasClient,
    int ServerTrackedPeers,
    int ServerHistorySamples,
    int ClientBufferedPeers,
    int ClientBufferedSamples,
    ulong ServerAcceptedTransforms,
    ulong ServerRejectedTransforms,
    PlayerTransformRejectionReason LastServerRejectionReason,
    ulong ServerCorrectionsSent,
    float LastServerCorrectionMeters,
    ulong ClientCorrectionsReceived,
    float LastClientCorrectionMeters,
    ulong ActionTransformsResolved,
    ulong ActionTransformLatestFallbacks,
    ulong ActionTransformHistoryHits,
    ulong ActionTransformFreshAccepts,
    ulong ActionTransformStaleAccepts,
    ulong ActionTransformRejects,
    ActionTransformResolutionPath LastActionTransformPath,
    PlayerTransformRejectionReason LastActionTransformRejectionReason)
{
    /// <summary>
    /// Flags are OR'd and counts summed, but the argument order matters for the last-value fields:
    /// the second snapshot wins wherever its own count is nonzero. For example, first with 3
    /// rejections and reason A plus second with 0 rejections gives 3 and A; if second had 1
    /// rejection with reason B, the result is 4 and B.
    /// </summary>
    public static TransformReplicationDiagnosticsSnapshot Merge(
        TransformReplicationDiagnosticsSnapshot first,
        TransformReplicationDiagnosticsSnapshot second)
    {
        // An empty side returns the other snapshot unchanged, so merging two empty snapshots
        // yields the second one as it is.
        if (!first.HasMatch)
        {
            return second;
        }

        if (!second.HasMatch)
        {
            return first;
        }

        return new TransformReplicationDiagnosticsSnapshot(
            HasMatch: true,
            HasServer: first.HasServer || second.HasServer,
            HasClient: first.HasClient || second.HasClient,
            ServerTrackedPeers: first.ServerTrackedPeers + second.ServerTrackedPeers,
            ServerHistorySamples: first.ServerHistorySamples + second.ServerHistorySamples,
            ClientBufferedPeers: first.ClientBufferedPeers + second.ClientBufferedPeers,
            ClientBufferedSamples: first.ClientBufferedSamples + second.ClientBufferedSamples,
            ServerAcceptedTransforms: first.ServerAcceptedTransforms + second.ServerAcceptedTransforms,
            ServerRejectedTransforms: first.ServerRejectedTransforms + second.ServerRejectedTransforms,
            LastServerRejectionReason: SelectLatestReason(
                first.ServerRejectedTransforms,
                first.LastServerRejectionReason,
                second.ServerRejectedTransforms,
                second.LastServerRejectionReason),
            ServerCorrectionsSent: first.ServerCorrectionsSent + second.ServerCorrectionsSent,
            LastServerCorrectionMeters: SelectLatestFloat(
                first.ServerCorrectionsSent,
                first.LastServerCorrectionMeters,
                second.ServerCorrectionsSent,
                second.LastServerCorrectionMeters),
            ClientCorrectionsReceived: first.ClientCorrectionsReceived + second.ClientCorrectionsReceived,
            LastClientCorrectionMeters: SelectLatestFloat(
                first.ClientCorrectionsReceived,
                first.LastClientCorrectionMeters,
                second.ClientCorrectionsReceived,
                second.LastClientCorrectionMeters),
            ActionTransformsResolved: first.ActionTransformsResolved + second.ActionTransformsResolved,
            ActionTransformLatestFallbacks: first.ActionTransformLatestFallbacks + second.ActionTransformLatestFallbacks,
            ActionTransformHistoryHits: first.ActionTransformHistoryHits + second.ActionTransformHistoryHits,
            ActionTransformFreshAccepts: first.ActionTransformFreshAccepts + second.ActionTransformFreshAccepts,
            ActionTransformStaleAccepts: first.ActionTransformStaleAccepts + second.ActionTransformStaleAccepts,
            ActionTransformRejects: first.ActionTransformRejects + second.ActionTransformRejects,
            LastActionTransformPath: SelectLatestPath(
                first.ActionTransformsResolved,
                first.LastActionTransformPath,
                second.ActionTransformsResolved,
                second.LastActionTransformPath),
            LastActionTransformRejectionReason: SelectLatestReason(
                first.ActionTransformRejects,
                first.LastActionTransformRejectionReason,
                second.ActionTransformRejects,
                second.LastActionTransformRejectionReason));
    }

    /// <summary>
    /// The paired event count, not the value itself, decides whether a value was recorded. So a
    /// recorded 0 meters still beats a side with no events, and when neither side has events the
    /// result is 0.
    /// </summary>
    private static float SelectLatestFloat(
        ulong firstCount,
        float first,
        ulong secondCount,
        float second)
    {
        if (secondCount > 0)
        {
            return second;
        }

        return firstCount > 0 ? first : 0f;
    }

    /// <summary>
    /// Same rule as SelectLatestFloat: a rejection reason is only taken from a side that counted
    /// rejections, otherwise it falls back to None.
    /// </summary>
    private static PlayerTransformRejectionReason SelectLatestReason(
        ulong firstCount,
        PlayerTransformRejectionReason first,
        ulong secondCount,
        PlayerTransformRejectionReason second)
    {
        if (secondCount > 0)
        {
            return second;
        }

        return firstCount > 0 ? first : PlayerTransformRejectionReason.None;
    }

    /// <summary>
    /// Same rule again, keyed on the resolved-action count, with None when neither side resolved
    /// any action.
    /// </summary>
    private static ActionTransformResolutionPath SelectLatestPath(
        ulong firstCount,
        ActionTransformResolutionPath first,
        ulong secondCount,
        ActionTransformResolutionPath second)
    {
        if (secondCount > 0)
        {
            return second;
        }

        return firstCount > 0 ? first : ActionTransformResolutionPath.None;
    }
}

/// <summary>
/// Plain counters that only grow; nothing in the class resets them, so each snapshot reports totals
/// since construction.
/// </summary>
public sealed class TransformReplicationDiagnostics
{
    private ulong _serverAcceptedTransforms;
    private ulong _serverRejectedTransforms;
    /// <summary>
    /// Last-value fields keep their defaults until the first matching Record call, and the paired
    /// counter tells a reader whether the field holds a real value.
    /// </summary>
    private PlayerTransformRejectionReason _lastServerRejectionReason = PlayerTransformRejectionReason.None;
    private ulong _serverCorrectionsSent;
    private float _lastServerCorrectionMeters;
    private ulong _clientCorrectionsReceived;
    private float _lastClientCorrectionMeters;
    private ulong _actionTransformsResolved;
    private ulong _actionTransformLatestFallbacks;
    private ulong _actionTransformHistoryHits;
    private ulong _actionTransformFreshAccepts;
    private ulong _actionTransformStaleAccepts;
    private ulong _actionTransformRejects;
    private ActionTransformResolutionPath _lastActionTransformPath = ActionTransformResolutionPath.None;
    private PlayerTransformRejectionReason _lastActionTransformRejectionReason = PlayerTransformRejectionReason.None;

    public void RecordAcceptedTransform()
    {
        _serverAcceptedTransforms++;
    }

    /// <summary>
    /// Only the most recent reason is kept; each rejection overwrites the one before it.
    /// </summary>
    public void RecordRejectedTransform(PlayerTransformRejectionReason reason)
    {
        _serverRejectedTransforms++;
        _lastServerRejectionReason = reason;
    }

    /// <summary>
    /// The count increases even when the distance is not finite, in which case the stored value is
    /// 0.
    /// </summary>
    public void RecordServerCorrection(float correctionMeters)
    {
        _serverCorrectionsSent++;
        _lastServerCorrectionMeters = SanitizeDistance(correctionMeters);
    }

    public void RecordClientCorrection(float correctionMeters)
    {
        _clientCorrectionsReceived++;
        _lastClientCorrectionMeters = SanitizeDistance(correctionMeters);
    }

    /// <summary>
    /// Every call increments the total and replaces the last path, but only the five listed paths
    /// have their own counter. A path outside them, such as None, therefore makes the per-path
    /// counters sum to less than the total. rejectionReason is ignored unless the path is Rejected.
    /// </summary>
    public void RecordActionResolution(
        ActionTransformResolutionPath path,
        PlayerTransformRejectionReason rejectionReason = PlayerTransformRejectionReason.None)
    {
        _actionTransformsResolved++;
        _lastActionTransformPath = path;
        switch (path)
        {
            case ActionTransformResolutionPath.LatestFallback:
                _actionTransformLatestFallbacks++;
                break;
            case ActionTransformResolutionPath.History:
                _actionTransformHistoryHits++;
                break;
            case ActionTransformResolutionPath.FreshAccepted:
                _actionTransformFreshAccepts++;
                break;
            case ActionTransformResolutionPath.StaleAccepted:
                _actionTransformStaleAccepts++;
                break;
            // The last rejection reason changes only here, so it keeps the previous reject's
            // reason through later resolutions that are not rejects.
            case ActionTransformResolutionPath.Rejected:
                _actionTransformRejects++;
                _lastActionTransformRejectionReason = rejectionReason;
                break;
        }
    }

    /// <summary>
    /// HasMatch is always true here, which marks the result as real data for Merge. Negative peer
    /// or sample counts become 0, for example -2 becomes 0, and the counters are copied as they
    /// stand at the time of the call.
    /// </summary>
    public TransformReplicationDiagnosticsSnapshot CreateSnapshot(
        bool hasServer,
        bool hasClient,
        int serverTrackedPeers,
        int serverHistorySamples,
        int clientBufferedPeers,
        int clientBufferedSamples)
    {
        return new TransformReplicationDiagnosticsSnapshot(
            HasMatch: true,
            HasServer: hasServer,
            HasClient: hasClient,
            ServerTrackedPeers: Math.Max(0, serverTrackedPeers),
            ServerHistorySamples: Math.Max(0, serverHistorySamples),
            ClientBufferedPeers: Math.Max(0, clientBufferedPeers),
            ClientBufferedSamples: Math.Max(0, clientBufferedSamples),
            ServerAcceptedTransforms: _serverAcceptedTransforms,
            ServerRejectedTransforms: _serverRejectedTransforms,
            LastServerRejectionReason: _lastServerRejectionReason,
            ServerCorrectionsSent: _serverCorrectionsSent,
            LastServerCorrectionMeters: _lastServerCorrectionMeters,
            ClientCorrectionsReceived: _clientCorrectionsReceived,
            LastClientCorrectionMeters: _lastClientCorrectionMeters,
            ActionTransformsResolved: _actionTransformsResolved,
            ActionTransformLatestFallbacks: _actionTransformLatestFallbacks,
            ActionTransformHistoryHits: _actionTransformHistoryHits,
            ActionTransformFreshAccepts: _actionTransformFreshAccepts,
            ActionTransformStaleAccepts: _actionTransformStaleAccepts,
            ActionTransformRejects: _actionTransformRejects,
            LastActionTransformPath: _lastActionTransformPath,
            LastActionTransformRejectionReason: _lastActionTransformRejectionReason);
    }

    /// <summary>
    /// NaN and both infinities map to 0, and negatives clamp to 0, so -1.5 becomes 0 while 2.3
    /// stays 2.3.
    /// </summary>
    private static float SanitizeDistance(float correctionMeters)
    {
        if (!float.IsFinite(correctionMeters))
        {
            return 0f;
        }

        return Math.Max(0f, correctionMeters);
    }
}
