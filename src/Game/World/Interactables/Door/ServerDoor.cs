/*
 * Authoritative state for a tap-to-toggle door. Each tap flips IsOpen, broadcasts a
 * DoorStatePacket through the hub and fires an opened or closed event. The prompt label follows
 * the current state, and reset restores the configured starting state.
 */
using ButlersMansion.Core.Logging;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Match.World;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using WorldCs = ButlersMansion.Game.World;
using Godot;

namespace ButlersMansion.Game.World.Interactables.Door;

public class ServerDoor : IServerWorldObject, IInteractableTap, IServerWorldObjectResettable
{
    private readonly bool _initiallyOpen;
    private readonly string _openLabel;
    private readonly string _closeLabel;

    public string Id { get; }
    public Vector3 Position { get; }
    public bool IsOpen { get; private set; }

    public ServerDoor(string id, Vector3 position, bool initiallyOpen = false, string openLabel = "Open", string closeLabel = "Close")
    {
        Id = id;
        Position = position;
        _initiallyOpen = initiallyOpen;
        IsOpen = initiallyOpen;
        // Blank labels fall back to the defaults, so the prompt is never empty even when the scene
        // leaves OpenLabel or CloseLabel blank.
        _openLabel = string.IsNullOrWhiteSpace(openLabel) ? "Open" : openLabel;
        _closeLabel = string.IsNullOrWhiteSpace(closeLabel) ? "Close" : closeLabel;
    }

    public InteractionDescriptor? GetDescriptor(in InteractionContext ctx)
    {
        if (!ctx.IsAlive) return null;
        return InteractionDescriptor.Tap(IsOpen ? _closeLabel : _openLabel);
    }

    public void OnTap(int peerId, WorldObjects hub)
    {
        IsOpen = !IsOpen;
        Log.Info("World", $"Door '{Id}' -> {(IsOpen ? "open" : "closed")} (peer {peerId})");
        // The packet is built after the toggle, so it carries the new state.
        hub.Broadcast(BuildStatePacket());
        hub.FireEvent(Id, IsOpen ? "door.opened" : "door.closed");
    }

    public IPacket BuildStatePacket()
    {
        return new DoorStatePacket { ObjectId = Id, IsOpen = IsOpen };
    }

    public void ResetWorldObjectState()
    {
        // Reset goes back to the constructor's initial state rather than always closing.
        IsOpen = _initiallyOpen;
    }
}
