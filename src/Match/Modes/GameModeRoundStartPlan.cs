namespace ButlersMansion.Match.Modes;

/// <summary>
/// Данные старта раунда хранятся как record, который сам реализует whole-value equality.
/// </summary>
public sealed record GameModeRoundStartPlan(
    int ChoresPerInnocent,
    bool BeginRoundRules)
{
    /// <summary>
    /// План без служебных hook-действий фиксирован как нулевой sentinel.
    /// </summary>
    public static GameModeRoundStartPlan None { get; } = new(0, false);
}
