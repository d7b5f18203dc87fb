/*
 * Turns per-peer movement samples into trace records spaced by horizontal distance travelled. Each
 * peer's last position and accumulated distance persist between TrySample calls, and Clear and
 * RemovePeer discard them.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ButlersMansion.Match.Evidence;

internal sealed class MovementTraceEvidenceSampler
{
    private readonly Dictionary<int, PeerState> _states = [];

    public void Clear() => _states.Clear();

    public void RemovePeer(int peerId) => _states.Remove(peerId);

    public bool TrySample(
        in MovementTraceEvidenceSample sample,
        MovementTraceSamplingSettings settings,
        out MovementTraceEvidenceRecord record)
    {
        record = default;
        // An invalid peer id or a non-finite position drops the peer's state, so the next valid
        // sample starts tracking again.
        if (sample.PeerId <= 0 || !IsFinite(sample.Position))
        {
            _states.Remove(sample.PeerId);
            return false;
        }

        if (!sample.IsMovingOnFloor)
        {
            // Replacing the state also resets the accumulated distance, so any pause off the floor
            // restarts the spacing count.
            _states[sample.PeerId] = new PeerState { LastPosition = sample.Position };
            return false;
        }

        if (!_states.TryGetValue(sample.PeerId, out var state))
        {
            // The first tracked sample only seeds the position and never yields a record.
            _states[sample.PeerId] = new PeerState { LastPosition = sample.Position };
            return false;
        }

        var delta = sample.Position - state.LastPosition;
        // Only X and Z count, so vertical motion such as stairs or jumps adds no distance.
        var distance = new Vector2(delta.X, delta.Z).Length();
        state.LastPosition = sample.Position;

        var spacing = Math.Max(settings.SpacingMeters, 0.05f);
        var teleportReset = Math.Max(settings.TeleportResetDistance, spacing);
        // A jump beyond the threshold discards the accumulated distance without a record. The
        // position has already been updated.
        if (distance > teleportReset)
        {
            state.DistanceSinceTrace = 0f;
            return false;
        }

        state.DistanceSinceTrace += distance;
        if (state.DistanceSinceTrace < spacing)
        {
            return false;
        }

        // The remainder carries over. With spacing 1 and an accumulated 2.3, this leaves 0.3 and
        // emits a single record.
        state.DistanceSinceTrace %= spacing;
        record = new MovementTraceEvidenceRecord(
            sample.PeerId,
            sample.Position,
            sample.Yaw,
            sample.MovementMode,
            sample.ServerTick,
            sample.RoundMs);
        return true;
    }

    private static bool IsFinite(in Vector3 value) =>
        float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);

    private sealed class PeerState
    {
        public Vector3 LastPosition;
        public float DistanceSinceTrace;
    }
}
