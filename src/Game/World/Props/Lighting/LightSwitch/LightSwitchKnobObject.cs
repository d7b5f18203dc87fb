/*
 * Client-side scene node for a light switch knob. It builds the server-side knob from its exported
 * settings, turning the linked node paths into world object ids, and shows the replicated on/off
 * state by rotating a pivot node. On _Ready it finds the match's world object hub, subscribes to
 * its state changes and applies the hub's current state, falling back to StartsOn when there is no
 * hub or no state. _ExitTree removes that subscription. In the editor both methods return early,
 * and the class instead reports configuration warnings about the pivot and lamp paths.
 */
using System.Collections.Generic;
using Godot;
using ButlersMansion.Match;
using ButlersMansion.Match.World;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Game.World.Interactions;

namespace ButlersMansion.Game.World.Props.Lighting.LightSwitch;

[Tool]
[GlobalClass]
public partial class LightSwitchKnobObject : InteractableObject
{
    private Node3D? _knobPivot;
    private WorldObjects? _hub;

    [ExportGroup("Switch")]
    [Export]
    public bool StartsOn { get; set; }

    [ExportGroup("Switch Links")]
    [Export]
    public Godot.Collections.Array<NodePath> LinkedLampPaths { get; set; } = [];

    [ExportGroup("Switch Nodes")]
    [Export]
    public NodePath KnobPivotPath { get; set; } = new("Pivot");

    [Export]
    public Vector3 OffRotationDegrees { get; set; } = new(-24f, 0f, 0f);

    [Export]
    public Vector3 OnRotationDegrees { get; set; } = new(24f, 0f, 0f);

    /// <summary>
    /// The server object gets lamp ids that are already resolved, so empty paths and nodes that are
    /// not world objects are dropped here on the client side.
    /// </summary>
    public override IServerWorldObject CreateServerObject()
        => new ServerLightSwitchKnob(EffectiveObjectId, GlobalPosition, StartsOn, ResolveLinkedLampIds());

    public override InteractionDescriptor? GetClientDescriptor(in InteractionContext ctx)
    {
        if (!ctx.IsAlive)
            return null;

        // The tap label follows the hub's replicated state when it has one, so a knob another peer
        // switched on reads "Turn off" even when StartsOn is false. With no match or no state yet,
        // StartsOn decides.
        bool isOn = MatchNodeLookup.FindMatch(this)?.WorldObjects
                        .TryGetState(EffectiveObjectId, out LightSwitchKnobStatePacket? state) == true
                    ? state!.IsOn
                    : StartsOn;

        return InteractionDescriptor.Tap(isOn ? "Turn off" : "Turn on");
    }

    public override void _Ready()
    {
        base._Ready();
        // In the editor there is no hub lookup or subscription, so the pivot keeps the rotation
        // set in the scene.
        if (Engine.IsEditorHint())
            return;

        _knobPivot = GetNodeOrNull<Node3D>(KnobPivotPath);
        _hub = MatchNodeLookup.FindMatch(this)?.WorldObjects;
        if (_hub != null)
        {
            _hub.StateChanged += OnHubStateChanged;
            // Applying the hub's current state right after subscribing covers a state packet that
            // arrived before this node was ready.
            ApplyState(_hub.TryGetState(EffectiveObjectId, out LightSwitchKnobStatePacket? state) ? state!.IsOn : StartsOn);
        }
        else
        {
            ApplyState(StartsOn);
        }
    }

    public override void _ExitTree()
    {
        if (Engine.IsEditorHint())
            return;

        // IsInstanceValid guards against a hub that was freed before this node leaves the tree.
        if (_hub != null && GodotObject.IsInstanceValid(_hub))
        {
            _hub.StateChanged -= OnHubStateChanged;
        }

        base._ExitTree();
    }

    public override string[] _GetConfigurationWarnings()
    {
        List<string> warnings = [];
        if (string.IsNullOrWhiteSpace(KnobPivotPath.ToString()))
            warnings.Add("KnobPivotPath is empty.");
        else if (GetNodeOrNull<Node3D>(KnobPivotPath) == null)
            warnings.Add($"KnobPivotPath '{KnobPivotPath}' does not point to a Node3D.");

        if (LinkedLampPaths.Count == 0)
            warnings.Add("LinkedLampPaths is empty; this knob will only animate itself.");

        for (int i = 0; i < LinkedLampPaths.Count; i++)
        {
            NodePath path = LinkedLampPaths[i];
            if (string.IsNullOrWhiteSpace(path.ToString()))
            {
                warnings.Add($"LinkedLampPaths[{i}] is empty.");
                continue;
            }

            Node? lamp = GetNodeOrNull<Node>(path);
            if (lamp == null)
            {
                warnings.Add($"LinkedLampPaths[{i}] '{path}' could not be resolved.");
                continue;
            }

            if (lamp is not IWorldObjectSource)
                warnings.Add($"LinkedLampPaths[{i}] '{path}' does not point to a world object.");
            // A node can pass the world object check and still fail this one, so a path can raise
            // both warnings or only this one.
            if (lamp is not ButlersMansion.Game.World.Lamp.LampObject)
                warnings.Add($"LinkedLampPaths[{i}] '{path}' does not point to a LampObject.");
        }

        return [.. warnings];
    }

    public override void _ValidateProperty(Godot.Collections.Dictionary property)
    {
        if (property.TryGetValue("name", out Variant nameValue) &&
            nameValue.AsString() == nameof(InteractableObject.InteractionLabel))
        {
            // Storage-only usage keeps InteractionLabel saved in the scene but hides it from the
            // inspector; the descriptor builds its own label from the switch state.
            property["usage"] = (int)PropertyUsageFlags.Storage;
        }

        // Recomputing the warnings on every property validation keeps the editor's warning icon
        // current while the paths are edited.
        if (Engine.IsEditorHint())
            UpdateConfigurationWarnings();
    }

    /// <summary>
    /// Only empty paths and nodes that are not world objects are skipped; non-lamp world objects
    /// are logged but still added. For example, paths to a lamp, an empty path and a door give the
    /// lamp's id and the door's id.
    /// </summary>
    private IReadOnlyList<string> ResolveLinkedLampIds()
    {
        List<string> ids = [];
        foreach (NodePath path in LinkedLampPaths)
        {
            if (string.IsNullOrWhiteSpace(path.ToString()))
                continue;

            Node? node = GetNodeOrNull<Node>(path);
            if (node is not IWorldObjectSource source)
            {
                Core.Logging.Log.Warn("World", $"Switch knob '{EffectiveObjectId}' linked path '{path}' does not point to a world object");
                continue;
            }

            if (node is not ButlersMansion.Game.World.Lamp.LampObject)
                Core.Logging.Log.Warn("World", $"Switch knob '{EffectiveObjectId}' linked path '{path}' points to '{source.ObjectId}', not a lamp");
            ids.Add(source.ObjectId);
        }
        return ids;
    }

    private void OnHubStateChanged(string id, IWorldObjectStatePacket packet)
    {
        // Every hub state change arrives here, so packets for other ids or of other packet types
        // are ignored.
        if (id != EffectiveObjectId || packet is not LightSwitchKnobStatePacket state)
            return;
        ApplyState(state.IsOn);
    }

    private void ApplyState(bool isOn)
    {
        // Without a resolved pivot, state changes have no visible effect.
        if (_knobPivot == null)
            return;
        _knobPivot.RotationDegrees = isOn ? OnRotationDegrees : OffRotationDegrees;
    }
}
