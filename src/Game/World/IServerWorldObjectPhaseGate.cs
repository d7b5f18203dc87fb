/*
 * Lets a server world object decide whether it can be used in a given match phase.
 */
using ButlersMansion.Match.Phases;

namespace ButlersMansion.Game.World;

public interface IServerWorldObjectPhaseGate
{
    bool CanInteractInPhase(MatchPhase phase);
}
