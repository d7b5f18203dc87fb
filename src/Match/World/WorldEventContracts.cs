/*
 * Lets server objects react to events fired by other world objects, and lists interaction block
 * reasons.
 */
using ButlersMansion.Game.World;

namespace ButlersMansion.Match.World;

public interface IServerWorldObjectEventListener
{
    void OnServerWorldObjectEvent(string sourceObjectId, string eventKey, IServerWorldRuntime world);
}

internal enum InteractionBlockReason
{
    None,
    Dead,
    Phase,
    Scene,
}
