/*
 * A hold interaction with three callbacks: one when the hold begins, one when it completes, and
 * one when it is cancelled with a reason.
 */
using ButlersMansion.Match.World;

namespace ButlersMansion.Game.World.Interactions;

public interface IInteractableHold : IInteractable
{
    void OnHoldBegin(int peerId, WorldObjects hub);
    void OnHoldComplete(int peerId, WorldObjects hub);
    void OnHoldCancel(int peerId, HoldCancelReason reason, WorldObjects hub);
}
