/*
 * Relays hub events to one node. It subscribes to the owning match's
 * WorldObjects.ObjectEventReceived, keeps only the events whose id matches the node's object id,
 * and passes each event key to the emit callback.
 */
using System;
using ButlersMansion.Match;
using ButlersMansion.Match.World;
using Godot;

namespace ButlersMansion.Game.World;

internal sealed class WorldObjectEventRelay
{
    private readonly Node _owner;
    private readonly Func<string> _objectId;
    private readonly Action<string> _emitEvent;
    private WorldObjects _eventHub;

    public WorldObjectEventRelay(Node owner, Func<string> objectId, Action<string> emitEvent)
    {
        _owner = owner;
        _objectId = objectId;
        _emitEvent = emitEvent;
    }

    public void BindFromOwningMatch()
    {
        // Each call adds a subscription, so it is paired with Unbind. If no match is found, the
        // hub stays null and nothing is subscribed.
        _eventHub = MatchNodeLookup.FindMatch(_owner)?.WorldObjects;
        if (_eventHub is not null)
            _eventHub.ObjectEventReceived += OnHubObjectEvent;
    }

    public void Unbind()
    {
        // The validity check skips unsubscribing from a hub that has already been freed, and the
        // field is cleared either way.
        if (_eventHub is not null && GodotObject.IsInstanceValid(_eventHub))
            _eventHub.ObjectEventReceived -= OnHubObjectEvent;

        _eventHub = null;
    }

    public static void Connect(Node owner, StringName signalName, Callable handler)
    {
        owner.Connect(signalName, handler);
    }

    public static void Disconnect(Node owner, StringName signalName, Callable handler)
    {
        // The check makes removing a handler that was never connected do nothing, rather than
        // causing Godot to report an error.
        if (owner.IsConnected(signalName, handler))
            owner.Disconnect(signalName, handler);
    }

    private void OnHubObjectEvent(string objectId, string eventKey)
    {
        // The id is read through the delegate on every event, so the comparison uses the owner's
        // current id.
        if (objectId != _objectId())
            return;

        _emitEvent(eventKey);
    }
}
