/*
 * Lets a server world object accept or refuse a peer's loose interaction, given that interaction's
 * context.
 */
using ButlersMansion.Game.World.Interactions;

namespace ButlersMansion.Game.World;

public interface IServerWorldObjectLooseInteractionGate
{
    bool CanUseLooseInteraction(int peerId, in InteractionContext ctx);
}
