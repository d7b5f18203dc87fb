namespace ButlersMansion.Match;

// Silent authoritative state reset before a round enters RoleReveal. Implementations
// restore the state authored in the scene (spawn from listed, inventory cleared from
// open, etc.); they must not broadcast — the next phase's existing replication sync
// carries the reset to clients. PrepareResetOrder is sorted ascending; equal-order
// handlers may run in either order and must be independent.
public interface IServerPrepareResettable
{
    /// <summary>
    /// Handlers run in ascending order; equal values must not depend on each other.
    /// </summary>
    int PrepareResetOrder { get; }

    void ServerResetForPrepare();
}
