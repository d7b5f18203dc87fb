/*
 * A tap interaction. OnTap runs once for the peer that tapped, with the world objects hub.
 */
using ButlersMansion.Match.World;

namespace ButlersMansion.Game.World.Interactions;

public interface IInteractableTap : IInteractable
{
    void OnTap(int peerId, WorldObjects hub);
}
