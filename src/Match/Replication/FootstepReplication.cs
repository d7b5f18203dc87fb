/*
 * Turns server-side transform updates into footstep sound packets, and on clients only re-raises
 * received packets through a C# event. On the server, each update adds the peer's horizontal
 * movement to a per-peer distance counter. A step fires once that counter reaches the movement
 * profile's step distance and the minimum interval has passed. Each step is then built once per
 * connected peer, skipped or quietened according to that peer's latest server position. Per-peer
 * state is created on a peer's first update and dropped when it disconnects.
 */
using System;
using System.Collections.Generic;
using Godot;

using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Match.Replication;

public partial class FootstepReplication : MatchSystem
{
    // Server-side footstep broadcast. Turns replicated transform updates into footstep
    // events and sends them to every connected peer within the movement mode's range,
    // attenuated by distance. Clients raise FootstepReceived for incoming events.

    [Export] public int FootstepClipCount { get; set; } = 4;
    /// <summary>
    /// Compared against Godot.Time.GetTicksMsec, so the unit is milliseconds since engine start.
    /// </summary>
    [Export] public uint MinServerFootstepIntervalMs { get; set; } = 160;
    /// <summary>
    /// Horizontal movement beyond this in a single update counts as a teleport: no step is counted
    /// and the counter is cleared.
    /// </summary>
    [Export] public float TeleportResetDistance { get; set; } = 4.0f;
    /// <summary>
    /// Attenuation grows linearly from zero at the source to this many decibels at the profile's
    /// max distance; a negative value is treated as zero.
    /// </summary>
    [Export] public float DistanceFalloffDbAtMaxRange { get; set; } = 24.0f;
    [Export] public float WalkStepDistance { get; set; } = 1.3f;
    [Export] public float WalkVolumeDb { get; set; } = -8.0f;
    [Export] public float WalkMaxDistance { get; set; } = 14.0f;
    [Export] public float RunStepDistance { get; set; } = 1.1f;
    [Export] public float RunVolumeDb { get; set; } = -2.0f;
    [Export] public float RunMaxDistance { get; set; } = 24.0f;
    [Export] public float CrouchStepDistance { get; set; } = 1.8f;
    [Export] public float CrouchVolumeDb { get; set; } = -24.0f;
    [Export] public float CrouchMaxDistance { get; set; } = 5.0f;

    /// <summary>
    /// Keyed by peer id; entries are added lazily by OnServerTransformUpdated.
    /// </summary>
    private readonly Dictionary<int, ServerFootstepState> _footstepsByPeer = new();

    public event Action<FootstepEventPacket>? FootstepReceived;

    public override void _Ready()
    {
        // Registered regardless of role; only the hooks below are server-only.
        Services.PacketRouter.OnClient<FootstepEventPacket>(this, OnFootstepEvent);

        if (!Services.Transport.IsServer)
        {
            return;
        }

        Match.Transforms.ServerTransformUpdated += OnServerTransformUpdated;
        Services.Transport.PeerDisconnected += OnPeerDisconnected;
    }

    public override void _ExitTree()
    {
        Services.PacketRouter.UnsubscribeOwner(this);

        if (!Services.Transport.IsServer)
        {
            return;
        }

        Match.Transforms.ServerTransformUpdated -= OnServerTransformUpdated;
        Services.Transport.PeerDisconnected -= OnPeerDisconnected;
    }

    private void OnServerTransformUpdated(TransformEntry entry)
    {
        var position = new Vector3(entry.X, entry.Y, entry.Z);
        var mode = NormalizeMovementMode(entry.MovementMode);
        var profile = ProfileFor(mode);

        // The first update for a peer only records a position, so no distance is counted from an
        // unknown origin.
        if (!_footstepsByPeer.TryGetValue(entry.PeerId, out var state))
        {
            _footstepsByPeer[entry.PeerId] = new ServerFootstepState
            {
                LastPosition = position,
            };
            return;
        }

        // Only X and Z count, so vertical movement alone never adds step distance.
        var deltaXz = new Vector2(
            position.X - state.LastPosition.X,
            position.Z - state.LastPosition.Z).Length();

        // Stored before the early returns, so the next delta is measured from here even after a
        // teleport or an airborne update.
        state.LastPosition = position;

        if (deltaXz > TeleportResetDistance)
        {
            state.DistanceSinceStep = 0;
            return;
        }

        if (!entry.IsMovingOnFloor)
        {
            // While airborne the counter is capped at half a step, so landing cannot fire at once
            // from distance gathered before the jump; walking caps it at 0.65.
            state.DistanceSinceStep = Mathf.Min(state.DistanceSinceStep, profile.StepDistance * 0.5f);
            return;
        }

        state.DistanceSinceStep += deltaXz;
        var now = Godot.Time.GetTicksMsec();

        // Example while walking: counter 1.2 plus a 0.2 move gives 1.4, which reaches 1.3; if 160
        // ms have passed a step fires. When the interval blocks, the distance keeps accumulating.
        if (state.DistanceSinceStep < profile.StepDistance ||
            now - state.LastStepMs < MinServerFootstepIntervalMs)
        {
            return;
        }

        // Subtracting keeps the 0.1 remainder from the example, so step spacing stays even instead
        // of drifting.
        state.DistanceSinceStep -= profile.StepDistance;
        state.LastStepMs = now;
        BroadcastFootstep(entry.PeerId, position, mode, profile, NextClipIndex(entry.PeerId, state));
    }

    private void BroadcastFootstep(
        int sourcePeerId,
        Vector3 sourcePosition,
        PawnMovementMode mode,
        FootstepProfile profile,
        int clipIndex)
    {
        // The moving peer also gets its own step, at distance zero and therefore without culling
        // or attenuation.
        foreach (var peerId in Services.Transport.ConnectedPeerIds)
        {
            if (!TryBuildFootstepPacket(peerId, sourcePeerId, sourcePosition, mode, profile, clipIndex, out var packet))
            {
                continue;
            }

            Services.Transport.SendPacket(peerId, packet);
        }
    }

    private bool TryBuildFootstepPacket(
        int targetPeerId,
        int sourcePeerId,
        Vector3 sourcePosition,
        PawnMovementMode mode,
        FootstepProfile profile,
        int clipIndex,
        out FootstepEventPacket packet)
    {
        packet = new FootstepEventPacket();

        // Other peers are culled beyond the profile's range and attenuated by distance.
        var distance = 0f;
        // If the target has no known position, distance stays zero and the packet goes out
        // unculled at full profile volume.
        if (targetPeerId != sourcePeerId &&
            Match.Transforms.TryGetServerLatest(targetPeerId, out var targetPosition))
        {
            distance = sourcePosition.DistanceTo(targetPosition);

            // A max distance of zero turns culling off; ProfileFor clamps negative values to zero.
            if (profile.MaxDistance > 0f && distance > profile.MaxDistance)
            {
                return false;
            }
        }

        packet = new FootstepEventPacket
        {
            PeerId = sourcePeerId,
            ClipIndex = clipIndex,
            MovementMode = mode,
            VolumeDb = profile.VolumeDb + DistanceAttenuationDb(distance, profile.MaxDistance),
            MaxDistance = profile.MaxDistance,
        };
        return true;
    }

    private float DistanceAttenuationDb(float distance, float maxDistance)
    {
        if (distance <= 0f || maxDistance <= 0f)
        {
            return 0f;
        }

        var normalized = Mathf.Clamp(distance / maxDistance, 0f, 1f);
        // Example: distance 7, max 14, falloff 24 gives -12 dB, so a walk step reaches that peer
        // at -20 dB.
        return -Mathf.Max(0f, DistanceFalloffDbAtMaxRange) * normalized;
    }

    private int NextClipIndex(int peerId, ServerFootstepState state)
    {
        if (FootstepClipCount <= 0)
        {
            return 0;
        }

        state.StepSerial++;
        // Adding the peer id offsets each peer's clip sequence. Example: peer 2, serial now 3,
        // four clips gives (3 + 2) % 4 = 1.
        return (int)((state.StepSerial + (uint)peerId) % (uint)FootstepClipCount);
    }

    private FootstepProfile ProfileFor(PawnMovementMode mode)
    {
        var profile = mode switch
        {
            PawnMovementMode.Run => new FootstepProfile(RunStepDistance, RunVolumeDb, RunMaxDistance),
            PawnMovementMode.Crouch => new FootstepProfile(CrouchStepDistance, CrouchVolumeDb, CrouchMaxDistance),
            _ => new FootstepProfile(WalkStepDistance, WalkVolumeDb, WalkMaxDistance),
        };
        // The 0.05 floor stops a zero or negative step distance from letting every update fire a
        // step.
        return profile with
        {
            StepDistance = Mathf.Max(profile.StepDistance, 0.05f),
            MaxDistance = Mathf.Max(profile.MaxDistance, 0f),
        };
    }

    private void OnPeerDisconnected(int peerId)
    {
        // A peer that reconnects starts again through the first-update path.
        _footstepsByPeer.Remove(peerId);
    }

    private void OnFootstepEvent(FootstepEventPacket footstep) => FootstepReceived?.Invoke(footstep);

    /// <summary>
    /// Any value other than Run or Crouch becomes Walk, so the mode sent in packets matches the
    /// profile that was used.
    /// </summary>
    private static PawnMovementMode NormalizeMovementMode(PawnMovementMode mode) =>
        mode switch
        {
            PawnMovementMode.Run => PawnMovementMode.Run,
            PawnMovementMode.Crouch => PawnMovementMode.Crouch,
            _ => PawnMovementMode.Walk,
        };

    /// <summary>
    /// A class, so changes made through the TryGetValue result persist in the dictionary without
    /// writing the entry back.
    /// </summary>
    private sealed class ServerFootstepState
    {
        public Vector3 LastPosition;
        public float DistanceSinceStep;
        public ulong LastStepMs;
        public uint StepSerial;
    }

    private readonly record struct FootstepProfile(float StepDistance, float VolumeDb, float MaxDistance);
}
