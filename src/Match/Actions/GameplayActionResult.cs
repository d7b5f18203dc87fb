namespace ButlersMansion.Match.Actions;

/// <summary>
/// What the server reports to the acting client for one gameplay action
/// (<see cref="GameplayActionFeedback"/> carries it as a <c>GameplayActionResultPacket</c>).
/// </summary>
public sealed record GameplayActionResult(
    GameplayActionId ActionId,
    bool Succeeded,
    GameplayActionBlockReason BlockReason,
    GameplayActionEffects Effects,
    string Message)
{
    public static GameplayActionResult Success(
        GameplayActionId actionId,
        GameplayActionEffects effects = GameplayActionEffects.None,
        string message = "") =>
        new(actionId, true, GameplayActionBlockReason.None, effects, message ?? string.Empty);

    public static GameplayActionResult Blocked(
        GameplayActionId actionId,
        GameplayActionBlockReason reason,
        string message = "") =>
        new(actionId, false, reason, GameplayActionEffects.None, message ?? string.Empty);

    /// <summary>
    /// An allowed decision gives a success with no effects; a blocked one carries its reason.
    /// </summary>
    public static GameplayActionResult FromDecision(GameplayActionId actionId, GameplayActionDecision decision) =>
        decision.Allowed
            ? Success(actionId)
            : Blocked(actionId, decision.BlockReason);
}
