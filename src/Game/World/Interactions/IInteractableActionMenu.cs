/*
 * A menu-driven interactable. TryGetMenuEntry checks an action id against the context and returns
 * its descriptor, and OnMenuTap carries out that action for the peer.
 */
using ButlersMansion.Match.World;

namespace ButlersMansion.Game.World.Interactions;

public interface IInteractableActionMenu : IInteractable
{
    bool TryGetMenuEntry(string actionId, in InteractionContext ctx, out InteractionDescriptor descriptor);
    void OnMenuTap(int peerId, string actionId, WorldObjects hub);
}
