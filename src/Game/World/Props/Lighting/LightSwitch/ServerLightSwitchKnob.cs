/*
 * Authoritative server-side switch state. A tap flips IsOn, broadcasts the new state and a click
 * event, then sets each linked ServerLamp found in the hub to the same state. Only lamps that
 * actually changed are broadcast and get a startup or shutdown event. Reset restores the
 * constructor's initial state, and Validate logs links that do not resolve to lamps.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using ButlersMansion.Match.World;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Game.World.Lamp;

namespace ButlersMansion.Game.World.Props.Lighting.LightSwitch;

public class ServerLightSwitchKnob : IServerWorldObject, IInteractableTap, IServerWorldObjectResettable, IServerWorldObjectValidator
{
    private readonly bool _initiallyOn;

    public string Id { get; }
    public Vector3 Position { get; }
    public IReadOnlyList<string> LinkedLampIds { get; }
    public bool IsOn { get; private set; }

    public ServerLightSwitchKnob(string id, Vector3 position, bool initiallyOn, IEnumerable<string> linkedLampIds)
    {
        Id = id;
        Position = position;
        _initiallyOn = initiallyOn;
        IsOn = initiallyOn;
        // Blank ids are dropped and duplicates collapsed, so a lamp linked twice is handled once
        // per tap.
        LinkedLampIds = linkedLampIds.Where(lampId => !string.IsNullOrWhiteSpace(lampId)).Distinct().ToArray();
    }

    InteractionDescriptor? IInteractable.GetDescriptor(in InteractionContext ctx)
        => GetDescriptor(in ctx);

    public InteractionDescriptor? GetDescriptor(in InteractionContext ctx)
        => ctx.IsAlive ? InteractionDescriptor.Tap(IsOn ? "Turn off" : "Turn on") : null;

    public void OnTap(int peerId, WorldObjects hub)
    {
        // The toggle comes first so that the broadcast state packet and the lamp comparisons below
        // use the new value.
        IsOn = !IsOn;
        hub.Broadcast(BuildStatePacket());
        hub.FireEvent(Id, "lightswitch.click");

        int changed = 0;
        foreach (string lampId in LinkedLampIds)
        {
            if (!hub.TryGetServerObject(lampId, out IServerWorldObject? obj) || obj is not ServerLamp lamp)
            {
                Core.Logging.Log.Warn("World", $"Switch knob '{Id}' has unknown linked lamp '{lampId}'");
                continue;
            }

            // Lamps are set to the switch's state, not toggled. For example, with three linked
            // lamps where one is missing and one is already on, switching on changes one lamp and
            // logs 1/3.
            if (lamp.IsOn == IsOn)
                continue;

            lamp.IsOn = IsOn;
            changed++;
            hub.Broadcast(lamp.BuildStatePacket());
            hub.FireEvent(lamp.Id, lamp.IsOn ? "lamp.startup" : "lamp.shutdown");
        }

        if (LinkedLampIds.Count == 0)
            Core.Logging.Log.Warn("World", $"Switch knob '{Id}' has no linked lamps");
        Core.Logging.Log.Info("World", $"Switch knob '{Id}' -> {(IsOn ? "on" : "off")} ({changed}/{LinkedLampIds.Count} lamp state change(s), peer {peerId})");
    }

    public IPacket BuildStatePacket()
        => new LightSwitchKnobStatePacket
        {
            ObjectId = Id,
            IsOn = IsOn,
        };

    /// <summary>
    /// Only the switch's own flag is restored; no packet is sent and linked lamps are left
    /// untouched.
    /// </summary>
    public void ResetWorldObjectState() => IsOn = _initiallyOn;

    public void Validate(WorldObjects hub)
    {
        // With no links there is nothing to check, so the method logs and returns early.
        if (LinkedLampIds.Count == 0)
        {
            Core.Logging.Log.Warn("World", $"Switch knob '{Id}' has no linked lamps");
            return;
        }
        foreach (string lampId in LinkedLampIds)
        {
            if (!hub.TryGetServerObject(lampId, out IServerWorldObject? obj) || obj is not ServerLamp)
                Core.Logging.Log.Warn("World", $"Switch knob '{Id}' links to missing lamp '{lampId}'");
        }
    }
}
