/*
 * Holds whether a join was accepted, plus either a rejection reason or a display name.
 */
namespace ButlersMansion.Match.Players;

public readonly record struct MatchJoinDecision(bool Accepted, string Reason, string DisplayName)
{
    public static MatchJoinDecision Accept(string displayName) => new(true, string.Empty, displayName);

    /// <summary>
    /// Rejections carry an empty display name, just as acceptances carry an empty reason.
    /// </summary>
    public static MatchJoinDecision Reject(string reason) => new(false, reason, string.Empty);
}
