using ButlersMansion.Game.Voice;

namespace ButlersMansion.Match.Replication;

/// <summary>
/// Aggregated view of voice relay and playback counters. A value with HasMatch false counts as
/// empty during Merge. LastDropReason is meaningful only when one of the drop counters is above
/// zero.
/// </summary>
public readonly record struct VoiceDiagnosticsSnapshot(
    bool HasMatch,
    bool HasServer,
    bool HasClient,
    ulong ServerFramesRelayed,
    ulong ServerFramesOutOfRange,
    ulong ClientFramesReceived,
    int ClientActiveStreams,
    ulong EncoderDrops,
    ulong ServerDrops,
    ulong ListenerDrops,
    VoiceDropReason LastDropReason)
{
    /// <summary>Sum of the drops of every stage.</summary>
    public ulong TotalDrops => EncoderDrops + ServerDrops + ListenerDrops;

    /// <summary>
    /// Combines two snapshots, such as server side and client side. Counters are summed and the
    /// Has* flags are ORed; LastDropReason comes from second whenever second recorded a drop, so
    /// pass the more recent snapshot second.
    /// </summary>
    public static VoiceDiagnosticsSnapshot Merge(VoiceDiagnosticsSnapshot first, VoiceDiagnosticsSnapshot second)
    {
        // A snapshot without a match contributes nothing. If neither has a match, second is
        // returned unchanged.
        if (!first.HasMatch)
        {
            return second;
        }

        if (!second.HasMatch)
        {
            return first;
        }

        return new VoiceDiagnosticsSnapshot(
            HasMatch: true,
            HasServer: first.HasServer || second.HasServer,
            HasClient: first.HasClient || second.HasClient,
            ServerFramesRelayed: first.ServerFramesRelayed + second.ServerFramesRelayed,
            ServerFramesOutOfRange: first.ServerFramesOutOfRange + second.ServerFramesOutOfRange,
            ClientFramesReceived: first.ClientFramesReceived + second.ClientFramesReceived,
            ClientActiveStreams: first.ClientActiveStreams + second.ClientActiveStreams,
            EncoderDrops: first.EncoderDrops + second.EncoderDrops,
            ServerDrops: first.ServerDrops + second.ServerDrops,
            ListenerDrops: first.ListenerDrops + second.ListenerDrops,
            LastDropReason: second.TotalDrops > 0 ? second.LastDropReason : first.LastDropReason);
    }
}
