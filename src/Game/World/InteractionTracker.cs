/*
 * Runs server-side timed "hold" interactions, with at most one active hold per peer. Begin records
 * the hold and notifies the hold implementation. Tick is called with the current tick and match
 * and re-checks each hold in order: the player is alive, the server raycast still hits the object,
 * and the object still offers a Hold descriptor. Once the duration elapses, Tick completes the
 * hold. Every cancellation goes through EndInternal, which removes the entry, calls OnHoldCancel
 * and, when asked, sends the peer an InteractCancelPacket; completion sends no packet.
 */
using System.Collections.Generic;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Match;
using ButlersMansion.Match.Players;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Game.World;

internal class InteractionTracker(WorldObjects hub)
{
    private readonly Dictionary<int, ActiveHold> _holdsByPeer = new();

    public void Begin(int peerId, IServerWorldObject obj, IInteractableHold hold, in InteractionDescriptor descriptor, ulong currentTick)
    {
        // Starting a new hold cancels the peer's existing one as ClientReleased without a packet,
        // which keeps the one-hold-per-peer rule.
        if (_holdsByPeer.TryGetValue(peerId, out ActiveHold existing))
            EndInternal(peerId, existing, HoldCancelReason.ClientReleased, sendPacket: false);

        // Converts seconds to ticks at 30 per tick-second, with a floor of one tick: 1.5 s gives
        // 45 ticks, and 0.01 s rounds to 0 and is raised to 1.
        ulong durationTicks = (ulong)Mathf.Max(1, Mathf.RoundToInt(descriptor.HoldDuration * 30f));
        _holdsByPeer[peerId] = new ActiveHold(obj, hold, currentTick, durationTicks);
        hold.OnHoldBegin(peerId, hub);
    }

    public void End(int peerId, HoldCancelReason reason)
    {
        if (!_holdsByPeer.TryGetValue(peerId, out ActiveHold hold))
            return;

        // A ClientReleased end is not echoed back to the client; every other reason produces a
        // cancel packet.
        bool sendPacket = reason != HoldCancelReason.ClientReleased;
        EndInternal(peerId, hold, reason, sendPacket);
    }

    public void CancelForPeer(int peerId, HoldCancelReason reason)
    {
        if (_holdsByPeer.TryGetValue(peerId, out ActiveHold hold))
            EndInternal(peerId, hold, reason, sendPacket: true);
    }

    public void CancelAll(HoldCancelReason reason)
    {
        if (_holdsByPeer.Count == 0)
            return;

        // Snapshots the keys because EndInternal removes entries, and removing them while
        // enumerating the dictionary itself would throw.
        List<int> peers = new(_holdsByPeer.Keys);
        foreach (int peerId in peers)
        {
            if (_holdsByPeer.TryGetValue(peerId, out ActiveHold hold))
                EndInternal(peerId, hold, reason, sendPacket: true);
        }
    }

    public void Tick(ulong currentTick, Match.Match match)
    {
        if (_holdsByPeer.Count == 0)
            return;

        // Iterates a copy of the keys, since both cancellation and completion remove entries
        // during the loop.
        List<int> ended = new(_holdsByPeer.Keys);

        foreach (int peerId in ended)
        {
            // Skips a peer whose entry is already gone by the time the loop reaches it.
            if (!_holdsByPeer.TryGetValue(peerId, out ActiveHold hold))
                continue;

            MatchPlayer? player = match.Players.Find(peerId);
            if (player == null || !player.IsAlive)
            {
                EndInternal(peerId, hold, HoldCancelReason.PlayerDied, sendPacket: true);
                continue;
            }

            if (!hub.ServerRaycastHits(peerId, hold.ServerObject, match))
            {
                EndInternal(peerId, hold, HoldCancelReason.LookAway, sendPacket: true);
                continue;
            }

            InteractionContext ctx = hub.BuildInteractionContext(peerId, match);
            InteractionDescriptor? descriptor = hold.HoldImpl.GetDescriptor(in ctx);
            // Cancels when the descriptor is null or its kind is no longer Hold.
            if (descriptor is not { Kind: InteractionKind.Hold })
            {
                EndInternal(peerId, hold, HoldCancelReason.TargetInvalidated, sendPacket: true);
                continue;
            }

            // Elapsed ticks are compared against the duration: a hold started at tick 100 with 45
            // ticks completes on the first Tick at 145 or later. The entry is removed before
            // OnHoldComplete runs.
            if (currentTick - hold.StartTick >= hold.DurationTicks)
            {
                _holdsByPeer.Remove(peerId);
                hold.HoldImpl.OnHoldComplete(peerId, hub);
            }
        }
    }

    private void EndInternal(int peerId, ActiveHold hold, HoldCancelReason reason, bool sendPacket)
    {
        // Removes the entry before invoking OnHoldCancel, so the callback sees the peer as having
        // no active hold.
        _holdsByPeer.Remove(peerId);
        hold.HoldImpl.OnHoldCancel(peerId, reason, hub);

        if (sendPacket)
            hub.Services.Transport.SendPacket(peerId, new InteractCancelPacket { ObjectId = hold.ServerObject.Id, Reason = (byte)reason });
    }

    private record ActiveHold(IServerWorldObject ServerObject, IInteractableHold HoldImpl, ulong StartTick, ulong DurationTicks);
}
