/*
 * Server side of the leaking pipe: a chore hold point whose interaction is a timed hold on the
 * "pipe" part.
 */
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Game.Chores.FixLeakage;

public class ServerLeakagePipe : ServerChoreHoldPoint
{
    public const string PipePartKey = "pipe";

    public ServerLeakagePipe(string id, Vector3 position, string choreId, float duration)
        : this(id, position, choreId, BuildInteraction(duration))
    {
    }

    public ServerLeakagePipe(string id, Vector3 position, string choreId, ChoreInteractionSpec interaction)
        : base(id, position, choreId, interaction)
    {
    }

    /// <summary>
    /// For example, 2.5 gives a hold on part "pipe" with action "fix" and label "Fix leak". The
    /// client node calls this too, so both sides share the same spec.
    /// </summary>
    public static ChoreInteractionSpec BuildInteraction(float duration) =>
        ChoreInteractionSpec.Hold(PipePartKey, "fix", "Fix leak", duration);
}
