namespace ButlersMansion.Game.World.Interactions;

/// <summary>
/// Client mirror of an action menu; it must agree with the server's TryGetMenuEntry.
/// </summary>
public interface IClientInteractableActionMenu : IClientInteractable
{
    /// <summary>
    /// Pure presentation query. Implementations must return the same menu/action availability that
    /// <see cref="IInteractableActionMenu.TryGetMenuEntry"/> would accept for the server-relevant
    /// object, without sending packets or playing sounds.
    /// </summary>
    InteractionMenu? GetClientActionMenu(in InteractionContext ctx);
}
