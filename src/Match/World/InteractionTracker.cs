/*
 * Keeps at most one timed hold interaction per peer on the server and ends it either by completion
 * or by cancellation. Begin replaces any hold the peer already has and turns the descriptor's
 * duration into ticks. Tick then re-checks each hold every tick, in order: phase, player alive,
 * raycast and descriptor kind, before testing for completion. Every end path removes the entry
 * before calling the hold's callback. Client releases through End or Begin send no packet, while
 * the other cancel paths send an InteractCancelPacket.
 */
using System.Collections.Generic;
using ButlersMansion.Game.World;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Match;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Scenes;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;

using Godot;
using ButlersMansion.Network.Tick;

namespace ButlersMansion.Match.World;

internal class InteractionTracker {
    private readonly WorldObjects _hub;
    /// <summary>
    /// Keyed by peer id; an entry exists only while that peer's hold is running.
    /// </summary>
    private readonly Dictionary<int, ActiveHold> _holdsByPeer = new();

    public InteractionTracker(WorldObjects hub) {
        _hub = hub;
    }

    public void Begin(int peerId, IServerWorldObject obj,
        IInteractableHold hold, in InteractionDescriptor descriptor, ulong currentTick) {

        // Cancel previous hold if client switched target.
        if (_holdsByPeer.TryGetValue(peerId, out var old)) {
            // The client is already on its new target, so the old hold is cancelled without
            // telling it.
            EndInternal(peerId, old, HoldCancelReason.ClientReleased, sendPacket: false);
        }

        // For example, a 1.5 second hold at a tick rate of 30 rounds to 45 ticks; a zero or
        // negative duration clamps to 1 tick.
        var durationTicks = (ulong)Mathf.Max(1, Mathf.RoundToInt(descriptor.HoldDuration * NetworkTickService.TickRate));
        // The entry is stored before OnHoldBegin runs, so the hold is already tracked during that
        // callback.
        _holdsByPeer[peerId] = new ActiveHold(obj, hold, currentTick, durationTicks);
        hold.OnHoldBegin(peerId, _hub);
    }

    /// <summary>
    /// Ends the peer's hold on <paramref name="objectId"/>; an end naming another object (a late
    /// release of an earlier target) leaves the current hold running.
    /// </summary>
    public void End(int peerId, string objectId, HoldCancelReason reason) {
        if (!_holdsByPeer.TryGetValue(peerId, out var hold))
            return;
        // A null or empty object id ends whatever hold is current.
        if (!string.IsNullOrEmpty(objectId) && objectId != hold.ServerObject.Id)
            return;
        // A client that released the hold itself needs no cancel packet back.
        var sendPacket = reason != HoldCancelReason.ClientReleased;
        EndInternal(peerId, hold, reason, sendPacket);
    }

    public void CancelForPeer(int peerId, HoldCancelReason reason) {
        if (_holdsByPeer.TryGetValue(peerId, out var hold))
            EndInternal(peerId, hold, reason, sendPacket: true);
    }

    public void CancelAll(HoldCancelReason reason) {
        if (_holdsByPeer.Count == 0)
            return;
        // Iterates over a copy of the keys because EndInternal removes entries, and a Dictionary
        // throws if changed while being enumerated.
        foreach (var peerId in new List<int>(_holdsByPeer.Keys)) {
            if (_holdsByPeer.TryGetValue(peerId, out var hold))
                EndInternal(peerId, hold, reason, sendPacket: true);
        }
    }

    /// <summary>
    /// Runs the cancel checks for each hold in a fixed order, so only the first failing check
    /// decides the reported reason.
    /// </summary>
    public void Tick(ulong currentTick, Match match) {
        if (_holdsByPeer.Count == 0)
            return;

        foreach (var peerId in new List<int>(_holdsByPeer.Keys)) {
            if (!_holdsByPeer.TryGetValue(peerId, out var hold))
                continue;

            // Phase gate.
            if (!WorldInteractionPolicy.CanObjectInteractInPhase(
                    hold.ServerObject, match.PhaseMachine.Current.Id)) {
                EndInternal(peerId, hold, HoldCancelReason.PhaseEnded, sendPacket: true);
                continue;
            }

            var player = match.Players.Find(peerId);
            // A peer with no player, or a dead one, both count as PlayerDied.
            if (player is not { IsAlive: true }) {
                EndInternal(peerId, hold, HoldCancelReason.PlayerDied, sendPacket: true);
                continue;
            }

            // Anti-wallhack symmetricity: keep and re-evaluate raycast each tick.
            if (!_hub.ServerRaycastHits(peerId, hold.ServerObject, match)) {
                EndInternal(peerId, hold, HoldCancelReason.LookAway, sendPacket: true);
                continue;
            }

            // Re-evaluate descriptor (cheap; raycast already passed).
            var ctx = _hub.BuildInteractionContext(peerId, match);
            var descriptor = hold.HoldImpl.GetDescriptor(ctx);
            // A null descriptor, or one whose kind is no longer Hold, cancels the hold.
            if (descriptor is not { Kind: InteractionKind.Hold }) {
                EndInternal(peerId, hold, HoldCancelReason.TargetInvalidated, sendPacket: true);
                continue;
            }

            // Completion check.
            if (currentTick - hold.StartTick >= hold.DurationTicks) {
                // Completion sends no packet, and the entry is removed before OnHoldComplete runs.
                _holdsByPeer.Remove(peerId);
                hold.HoldImpl.OnHoldComplete(peerId, _hub);
            }
        }
    }

    /// <summary>
    /// Shared cancel path: it drops the entry first, then runs the hold's cancel callback, then
    /// sends the packet if asked.
    /// </summary>
    private void EndInternal(int peerId, ActiveHold hold,
        HoldCancelReason reason, bool sendPacket) {
        _holdsByPeer.Remove(peerId);
        hold.HoldImpl.OnHoldCancel(peerId, reason, _hub);

        if (sendPacket) {
            _hub.Services.Transport.SendPacket(peerId, new InteractCancelPacket {
                ObjectId = hold.ServerObject.Id,
                Reason = (byte)reason
            });
        }
    }

    /// <summary>
    /// StartTick and DurationTicks are both in network ticks and are fixed when the hold begins.
    /// </summary>
    private record ActiveHold(
        IServerWorldObject ServerObject,
        IInteractableHold HoldImpl,
        ulong StartTick,
        ulong DurationTicks);
}

internal static class WorldInteractionPolicy {
    /// <summary>
    /// An object that implements its own phase gate overrides the default of Prepare and Action.
    /// </summary>
    public static bool CanObjectInteractInPhase(IServerWorldObject target, MatchPhase phase) {
        // A gate's answer is used as is, even when it allows phases outside Prepare and Action.
        if (target is IServerWorldObjectPhaseGate gate)
            return gate.CanInteractInPhase(phase);
        return IsDefaultInteractionPhase(phase);
    }

    public static bool IsDefaultInteractionPhase(MatchPhase phase) =>
        phase == MatchPhase.Prepare || phase == MatchPhase.Action;

    /// <summary>
    /// A player's own world action, the hub's gate: alive, then a default interaction phase, so a
    /// dead player reports Dead whatever the phase. The scene does not restrict it.
    /// </summary>
    public static InteractionAvailability EvaluatePlayerInteraction(MatchPhase phase, MatchSceneId scene, bool isAlive) {
        // Life is checked first, so a dead player reports Dead in every phase.
        if (!isAlive)
            return InteractionAvailability.Blocked(InteractionBlockReason.Dead);
        if (!IsDefaultInteractionPhase(phase))
            return InteractionAvailability.Blocked(InteractionBlockReason.Phase);
        return InteractionAvailability.Allowed;
    }

    /// <summary>The lobby wardrobe: a living player, in Prepare, in the lobby scene.</summary>
    public static InteractionAvailability EvaluateLobbyWardrobe(MatchPhase phase, MatchSceneId scene, bool isAlive) =>
        EvaluateLobby(phase, scene, isAlive);

    /// <summary>The lobby's ready button (and map slots): the same gate as the wardrobe.</summary>
    public static InteractionAvailability EvaluateLobbyReadyButton(MatchPhase phase, MatchSceneId scene, bool isAlive) =>
        EvaluateLobby(phase, scene, isAlive);

    private static InteractionAvailability EvaluateLobby(MatchPhase phase, MatchSceneId scene, bool isAlive) {
        if (!isAlive)
            return InteractionAvailability.Blocked(InteractionBlockReason.Dead);
        // The lobby checks run in the order life, phase, scene; so a living player in Action in
        // the lobby gets Phase, not Scene.
        if (phase != MatchPhase.Prepare)
            return InteractionAvailability.Blocked(InteractionBlockReason.Phase);
        if (scene != MatchSceneId.Lobby)
            return InteractionAvailability.Blocked(InteractionBlockReason.Scene);
        return InteractionAvailability.Allowed;
    }
}
