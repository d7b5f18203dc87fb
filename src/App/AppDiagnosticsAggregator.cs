/*
 * Builds each diagnostics snapshot from the client session's match, starting from the default
 * snapshot when there is no session, match or subsystem. It merges in the hosted server match's
 * snapshot when that side exists. The three getters follow this same pattern for transforms,
 * interactions and voice.
 */
using ButlersMansion.Match.Replication;
using ButlersMansion.Match.World;

namespace ButlersMansion.App;

/// <summary>
/// Merges diagnostics counters from the connected session and any hosted server match.
/// </summary>
internal sealed class AppDiagnosticsAggregator
{
    private readonly AppSessionController _sessions;
    private readonly HostedServerController _hostedServer;

    public AppDiagnosticsAggregator(AppSessionController sessions, HostedServerController hostedServer)
    {
        _sessions = sessions;
        _hostedServer = hostedServer;
    }

    /// <summary>
    /// Example: a pure client has no hosted match, so the session snapshot comes back unchanged; a
    /// host that also runs its own client gets both sides merged into one.
    /// </summary>
    public TransformReplicationDiagnosticsSnapshot GetTransformReplication()
    {
        var snapshot = _sessions.Current?.Match?.Transforms?.GetDiagnosticsSnapshot()
                       ?? default;
        var hostedTransforms = _hostedServer.Match?.Transforms;
        if (hostedTransforms is not null)
        {
            snapshot = TransformReplicationDiagnosticsSnapshot.Merge(snapshot, hostedTransforms.GetDiagnosticsSnapshot());
        }

        return snapshot;
    }

    public InteractionDiagnosticsSnapshot GetInteraction()
    {
        var snapshot = _sessions.Current?.Match?.WorldObjects?.GetDiagnosticsSnapshot()
                       ?? default;
        var hostedWorldObjects = _hostedServer.Match?.WorldObjects;
        if (hostedWorldObjects is not null)
        {
            snapshot = InteractionDiagnosticsSnapshot.Merge(snapshot, hostedWorldObjects.GetDiagnosticsSnapshot());
        }

        return snapshot;
    }

    /// <summary>
    /// Voice uses CreateDiagnosticsSnapshot rather than GetDiagnosticsSnapshot but is combined the
    /// same way.
    /// </summary>
    public VoiceDiagnosticsSnapshot GetVoice()
    {
        var snapshot = _sessions.Current?.Match?.Voice?.CreateDiagnosticsSnapshot()
                       ?? default;
        var hostedVoice = _hostedServer.Match?.Voice;
        if (hostedVoice is not null)
        {
            snapshot = VoiceDiagnosticsSnapshot.Merge(snapshot, hostedVoice.CreateDiagnosticsSnapshot());
        }

        return snapshot;
    }
}
