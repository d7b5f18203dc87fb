/*
 * Base interaction contract. It returns a descriptor for the given context, or null when it offers
 * nothing.
 */
namespace ButlersMansion.Game.World.Interactions;

public interface IInteractable
{
    InteractionDescriptor? GetDescriptor(in InteractionContext ctx);
}
