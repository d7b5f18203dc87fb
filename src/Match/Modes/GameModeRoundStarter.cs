/*
 * Applies a round-start plan on the server: if the per-innocent chore count is positive it assigns
 * chores with the match's round random source, then it begins the round rules when the plan asks.
 */
namespace ButlersMansion.Match.Modes
{
    internal static class GameModeRoundStarter
    {
        public static void ApplyServer(Match match, GameModeRoundStartPlan plan)
        {
            if (plan.ChoresPerInnocent > 0)
            {
                match.Chores.ServerAssignChoresToInnocents(
                    plan.ChoresPerInnocent,
                    match.RoundRandom);
            }

            if (plan.BeginRoundRules)
                match.Rules.ServerBeginRound();
        }
    }
}
