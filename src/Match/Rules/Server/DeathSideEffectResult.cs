/*
 * Records whether a death side effect was applied and which of world state, inventory and player
 * life it changed, then folds those flags into one combined GameplayActionEffects value.
 */
using ButlersMansion.Match.Actions;

namespace ButlersMansion.Match.Rules.Server;

internal readonly record struct DeathSideEffectResult(
    bool Applied,
    bool WorldChanged,
    bool InventoryChanged,
    bool PlayerLifeChanged)
{
    public static DeathSideEffectResult Rejected => new(false, false, false, false);

    public static DeathSideEffectResult Success(
        bool worldChanged,
        bool inventoryChanged,
        bool playerLifeChanged) =>
        new(true, worldChanged, inventoryChanged, playerLifeChanged);

    public GameplayActionEffects ToGameplayActionEffects()
    {
        // When Applied is false, the change flags are ignored, so a result built with flags but
        // not applied still yields None.
        if (!Applied)
        {
            return GameplayActionEffects.None;
        }

        var effects = GameplayActionEffects.None;
        if (WorldChanged)
        {
            effects |= GameplayActionEffects.WorldState;
        }

        if (InventoryChanged)
        {
            effects |= GameplayActionEffects.Inventory;
        }

        if (PlayerLifeChanged)
        {
            effects |= GameplayActionEffects.PlayerLife;
        }

        return effects;
    }
}
