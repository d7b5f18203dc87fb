using ButlersMansion.Match.World;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Game.Chores;

public interface IServerChore
{
    /// <summary>
    /// Stable chore id, used as the key in chore state packets.
    /// </summary>
    string Id { get; }
    ChoreDefinition Definition { get; }
    bool IsComplete { get; }

    /// <summary>
    /// Must reflect current state so clients can resync from one packet.
    /// </summary>
    IPacket BuildStatePacket();

    // Pure eligibility check; never mutates chore state. Called by the world objects' shared ingress.
    bool ServerCanPerformAction(ChoreActionContext action);

    // Mutation path must re-check eligibility, update state, and emit a chore state packet on success.
    bool ServerTryPerformAction(ChoreActionContext action, WorldObjects worldObjects);

    // Returns the chore to its unstarted state.
    void ServerReset();
}
