/*
 * Server-side state for the heavy door, kept as one open flag that only a completed hold changes;
 * beginning or cancelling a hold just logs or does nothing. The prompt label follows the flag.
 * Completion logs the change and fires an opened or closed event through the hub. Reset always
 * returns the door to closed.
 */
using ButlersMansion.Core.Logging;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Match.World;
using ButlersMansion.Network.Protocol;
using WorldCs = ButlersMansion.Game.World;
using Godot;

namespace ButlersMansion.Game.World.Demo;

/// <summary>
/// Hold-to-open example. The player must keep the use button held;
/// releasing early cancels.
/// Successful completion toggles the door's "open" flag.
/// </summary>
public class ServerHeavyDoor : IServerWorldObject, IInteractableHold, IServerWorldObjectResettable
{
    private bool _open;

    public string Id { get; }
    public Vector3 Position { get; }

    public ServerHeavyDoor(string id, Vector3 position)
    {
        Id = id;
        Position = position;
    }

    public InteractionDescriptor? GetDescriptor(in InteractionContext ctx)
    {
        if (!ctx.IsAlive) return null;
        return InteractionDescriptor.Hold(_open ? "Force close" : "Force open", 1.5f);
    }

    public void OnHoldBegin(int peerId, WorldObjects hub) { }

    public void OnHoldComplete(int peerId, WorldObjects hub)
    {
        // Each completed hold flips the flag, so two completions in a row leave the door as it
        // started.
        _open = !_open;
        Log.Info("World", $"HeavyDoor '{Id}' -> {(_open ? "open" : "closed")} (peer {peerId})");
        hub.FireEvent(Id, _open ? "demo.heavy_door.opened" : "demo.heavy_door.closed");
    }

    public void OnHoldCancel(int peerId, HoldCancelReason reason, WorldObjects hub)
    {
        Log.Info("World", $"HeavyDoor '{Id}' hold cancelled by peer {peerId}: {reason}");
    }

    public IPacket? BuildStatePacket() => null;

    public void ResetWorldObjectState()
    {
        // Unlike ServerDoor, reset ignores any configured start state and always closes the door.
        _open = false;
    }
}
