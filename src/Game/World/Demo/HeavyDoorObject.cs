/*
 * Scene node for a hold-to-open door: it spawns a ServerHeavyDoor at its object id and global
 * position and, for living players only, offers a 1.5-second "Force open" hold prompt on the
 * client.
 */
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Match.World;
using ButlersMansion.Network.Protocol;
using Godot;
using WorldCs = ButlersMansion.Game.World;

namespace ButlersMansion.Game.World.Demo;

public partial class HeavyDoorObject : InteractableObject
{
    public override IServerWorldObject CreateServerObject()
    {
        return new ServerHeavyDoor(EffectiveObjectId, GlobalPosition);
    }

    public override WorldCs.Interactions.InteractionDescriptor? GetClientDescriptor(in WorldCs.Interactions.InteractionContext ctx)
    {
        if (!ctx.IsAlive) return null;
        return WorldCs.Interactions.InteractionDescriptor.Hold("Force open", 1.5f);
    }
}
