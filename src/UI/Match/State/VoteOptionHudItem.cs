/*
 * One HUD vote choice: the target peer id and its display label.
 */
using ButlersMansion.Match;

namespace ButlersMansion.UI.Match.State;

public sealed record VoteOptionHudItem(int TargetPeerId, string Label);
