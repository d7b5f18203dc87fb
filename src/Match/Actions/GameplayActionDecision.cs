namespace ButlersMansion.Match.Actions;

/// <summary>
/// Outcome of a server-side action check: allowed, or blocked with one reason.
/// </summary>
public readonly record struct GameplayActionDecision(bool Allowed, GameplayActionBlockReason BlockReason)
{
    public static GameplayActionDecision Allow { get; } = new(true, GameplayActionBlockReason.None);

    public static GameplayActionDecision Block(GameplayActionBlockReason reason) => new(false, reason);
}
