using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Match.World;

// Lightweight acceptance/rejection counters for the interaction pipeline. Writable
// server-side via RecordAccepted/RecordServerRejected and client-side via
// RecordClientRejected when an InteractRejectedPacket arrives. Monotonic counters are
// deliberate: they surface traffic patterns during a session.
/// <summary>
/// Interaction diagnostics surfaced in the dev panel. Both peer roles share this
/// type — the server fills the <c>Server*</c> counters with accept/reject decisions
/// and the client fills the <c>Client*</c> counters with reject packets that came
/// back over the wire.
/// </summary>
///
/// <remarks>
/// The server is authoritative over accept/reject, so the <c>Server*</c> group is the
/// ground truth for "did my interaction actually register". The <c>Client*</c> group
/// is a mirror of what came back <i>over</i> the wire: comparing the two surfaces
/// round-trip issues without needing server logs.
///
/// Tap, hold and menu-tap accepts are counted separately.
/// </remarks>
public sealed class InteractionDiagnostics
{
    private ulong _serverTapAccepts;
    private ulong _serverHoldAccepts;
    private ulong _serverMenuTapAccepts;
    private ulong _serverRejects;
    /// <summary>
    /// Last-reject fields keep only the most recent rejection. They hold the default enum value
    /// until the first reject.
    /// </summary>
    private InteractionRejectReason _lastServerRejectReason;
    private string _lastServerRejectObjectId = string.Empty;
    private ulong _clientRejectsReceived;
    private InteractionRejectReason _lastClientRejectReason;
    private string _lastClientRejectObjectId = string.Empty;

    /// <summary>Server-side accepted-interaction counter, split by category. Called from <see cref="InteractionRouter"/> once all checks pass.</summary>
    public void RecordAccepted(InteractionKind kind, bool isMenuAction)
    {
        // Menu actions never count toward the plain tap or hold counters. A menu Hold increments
        // nothing and returns early.
        if (isMenuAction)
        {
            if (kind == InteractionKind.Tap)
            {
                _serverMenuTapAccepts++;
            }

            return;
        }

        // Kinds other than Tap or Hold are silently not counted.
        if (kind == InteractionKind.Tap)
        {
            _serverTapAccepts++;
        }
        else if (kind == InteractionKind.Hold)
        {
            _serverHoldAccepts++;
        }
    }

    /// <summary>Server-side rejection with the resolved reason and target id. Called from <see cref="InteractionRouter"/> on every gate failure (unknown object, kind mismatch, raycast miss) before the client-bound <c>InteractRejectedPacket</c> is emitted.</summary>
    public void RecordServerRejected(string objectId, InteractionRejectReason reason)
    {
        _serverRejects++;
        _lastServerRejectReason = reason;
        // A null object id is stored as empty, so the snapshot never carries a null server id.
        _lastServerRejectObjectId = objectId ?? string.Empty;
    }

    /// <summary>Client-side reject reception. Mirrors the server's reject so a snapshot can detect diverging assumptions.</summary>
    public void RecordClientRejected(InteractRejectedPacket packet)
    {
        _clientRejectsReceived++;
        _lastClientRejectReason = packet.Reason;
        // The packet's ObjectId is stored as received, with no null normalisation unlike the
        // server path.
        _lastClientRejectObjectId = packet.ObjectId;
    }

    /// <summary>
    /// Immutable snapshot for the dev panel, created on each refresh rather than
    /// exposing the underlying mutable counters.
    /// </summary>
    public InteractionDiagnosticsSnapshot CreateSnapshot(bool hasServer, bool hasClient)
    {
        // The first flag is always true. The counters are read without locking, so the snapshot is
        // only consistent if every write and the snapshot happen on one thread.
        return new InteractionDiagnosticsSnapshot(
            true,
            hasServer,
            hasClient,
            _serverTapAccepts,
            _serverHoldAccepts,
            _serverMenuTapAccepts,
            _serverRejects,
            _lastServerRejectReason,
            _lastServerRejectObjectId,
            _clientRejectsReceived,
            _lastClientRejectReason,
            _lastClientRejectObjectId);
    }
}
