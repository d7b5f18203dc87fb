/*
 * Builds a single-hold chore around one leakage pipe; with a null pipe the part and action keys
 * fall back to "pipe" and "fix", and fixed event keys mark start, cancel and completion.
 */
namespace ButlersMansion.Game.Chores.FixLeakage;

public class FixLeakageChore : SingleHoldChore
{
    public FixLeakageChore(ChoreDefinition definition, ServerLeakagePipe? pipe, Match.Chores.ChoreSystem system)
        : base(definition, pipe, system,
            partKey: pipe?.PartKey ?? "pipe",
            actionKey: pipe?.ActionKey ?? "fix",
            new SingleHoldChoreEventKeys(
                Started: "chore.fix_leakage.started",
                Cancelled: "chore.fix_leakage.cancelled",
                Completed: "chore.fix_leakage.completed"))
    {
    }
}
