/*
 * Client and editor node for a tap-to-toggle door whose real open state lives in a ServerDoor
 * built from its exported settings. At runtime it finds the match's WorldObjects hub and applies
 * the hub's stored DoorStatePacket once in _Ready, or StartsOpen when there is none. After that it
 * reapplies the state on every StateChanged event for its own id. Applying state turns a pivot
 * node about Y by OpenYawDegrees from its ready-time rotation and can disable the blocking
 * collision while open. In the editor the node paths are resolved only to build configuration
 * warnings.
 */
using System.Collections.Generic;
using ButlersMansion.Match;
using ButlersMansion.Match.World;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using Godot;
using WorldCs = ButlersMansion.Game.World;

namespace ButlersMansion.Game.World.Interactables.Door;

[Tool]
[GlobalClass]
public partial class DoorObject : InteractableObject
{
    [ExportGroup("Door")]
    [Export] public bool StartsOpen { get; set; }
    /// <summary>
    /// Degrees added to the pivot's closed yaw when open; a negative value swings the door the
    /// other way.
    /// </summary>
    [Export(PropertyHint.Range, "-180,180,1")] public float OpenYawDegrees { get; set; } = 90f;
    [Export] public string OpenLabel { get; set; } = "Open";
    [Export] public string CloseLabel { get; set; } = "Close";

    [ExportGroup("Door Nodes")]
    [Export] public NodePath PivotPath { get; set; } = new(".");
    /// <summary>
    /// The node type is only checked when DisableBlockingCollisionWhenOpen is true.
    /// </summary>
    [Export] public NodePath BlockingCollisionPath { get; set; } = new("Collision");
    [Export] public NodePath InteractionAreaPath { get; set; } = new("InteractionArea");
    [Export] public bool DisableBlockingCollisionWhenOpen { get; set; } = true;

    private CollisionShape3D? _collision;
    private Node3D? _pivot;
    private WorldObjects? _hub;
    /// <summary>
    /// Captured in _Ready before any state is applied, so the scene must hold the pivot in its
    /// closed pose even when StartsOpen is set.
    /// </summary>
    private Vector3 _closedPivotRotation;

    /// <summary>Whether this client shows the door open, as last applied from the hub's state.</summary>
    public bool IsOpen { get; private set; }

    public override WorldCs.Interactions.InteractionDescriptor? GetClientDescriptor(in WorldCs.Interactions.InteractionContext ctx)
    {
        if (!ctx.IsAlive) return null;

        // Reads the hub's last stored state, not IsOpen, and falls back to StartsOpen when there
        // is no match or no packet yet, so an open door prompts with CloseLabel.
        var match = MatchNodeLookup.FindMatch(this);
        var isOpen = match != null && match.WorldObjects.TryGetState<DoorStatePacket>(EffectiveObjectId, out var state)
            ? state.IsOpen
            : StartsOpen;

        return WorldCs.Interactions.InteractionDescriptor.Tap(isOpen ? CloseLabel : OpenLabel);
    }

    public override IServerWorldObject CreateServerObject()
    {
        return new ServerDoor(EffectiveObjectId, GlobalPosition, StartsOpen, OpenLabel, CloseLabel);
    }

    public override void _Ready()
    {
        base._Ready();

        // Editor instances skip node resolution and hub subscription, so nothing rotates or
        // subscribes while the scene is being edited.
        if (Engine.IsEditorHint()) return;

        _collision = ResolveNode<CollisionShape3D>(BlockingCollisionPath);
        _pivot = ResolveNode<Node3D>(PivotPath);
        _closedPivotRotation = _pivot?.Rotation ?? Vector3.Zero;

        _hub = MatchNodeLookup.FindMatch(this)?.WorldObjects;
        if (_hub != null)
        {
            // Subscribe first so later changes are tracked; _ExitTree removes the handler again.
            _hub.StateChanged += OnHubStateChanged;
            ApplyState(_hub.TryGetState<DoorStatePacket>(EffectiveObjectId, out var state) ? state.IsOpen : StartsOpen);
        }
        else
        {
            ApplyState(StartsOpen);
        }
    }

    public override void _ExitTree()
    {
        // The hub may already be freed when this node leaves the tree, so the handler is removed
        // only from a valid instance.
        if (_hub != null && GodotObject.IsInstanceValid(_hub))
            _hub.StateChanged -= OnHubStateChanged;

        base._ExitTree();
    }

    private void OnHubStateChanged(string id, IWorldObjectStatePacket packet)
    {
        // StateChanged fires for every object, so events for other ids or other packet types are
        // ignored.
        if (id != EffectiveObjectId || packet is not DoorStatePacket doorState)
            return;

        ApplyState(doorState.IsOpen);
    }

    private void ApplyState(bool isOpen)
    {
        IsOpen = isOpen;
        if (_pivot != null)
        {
            // The pose is rebuilt from the closed rotation each time instead of adding to it, so
            // repeated opens don't keep turning; with OpenYawDegrees 90 the Y angle becomes closed
            // Y plus about 1.571 radians.
            var rotated = _closedPivotRotation;
            if (isOpen)
                rotated.Y += Mathf.DegToRad(OpenYawDegrees);

            _pivot.Rotation = rotated;
        }

        // With the option off, the collision stays as it is in both states.
        if (_collision != null && DisableBlockingCollisionWhenOpen)
            _collision.Disabled = isOpen;
    }

    public override string[] _GetConfigurationWarnings()
    {
        var warnings = new List<string>();
        AddNodeWarning<Node3D>(warnings, PivotPath, "PivotPath");
        if (DisableBlockingCollisionWhenOpen)
            AddNodeWarning<CollisionShape3D>(warnings, BlockingCollisionPath, "BlockingCollisionPath");
        AddNodeWarning<Area3D>(warnings, InteractionAreaPath, "InteractionAreaPath");

        if (string.IsNullOrWhiteSpace(OpenLabel)) warnings.Add("OpenLabel is empty.");
        if (string.IsNullOrWhiteSpace(CloseLabel)) warnings.Add("CloseLabel is empty.");
        // These run even for paths that failed to resolve; AddPivotChildWarning returns silently
        // then, leaving the report to AddNodeWarning.
        AddPivotChildWarning(warnings, BlockingCollisionPath, "BlockingCollisionPath");
        AddPivotChildWarning(warnings, InteractionAreaPath, "InteractionAreaPath");

        return warnings.ToArray();
    }

    public override void _ValidateProperty(Godot.Collections.Dictionary property)
    {
        // Hides the inherited InteractionLabel from the inspector, since this door's prompt text
        // comes from OpenLabel and CloseLabel.
        if (property.TryGetValue("name", out var name) && name.AsString() == nameof(InteractionLabel))
            property["usage"] = (int)PropertyUsageFlags.NoEditor;

        if (Engine.IsEditorHint())
            UpdateConfigurationWarnings();
    }

    private T? ResolveNode<T>(NodePath path) where T : Node
    {
        var rawPath = path.ToString();
        if (string.IsNullOrWhiteSpace(rawPath))
            return null;

        // A "." path means the door node itself, which comes back only if it is a T and null
        // otherwise.
        if (rawPath == ".")
            return this as T;

        return GetNodeOrNull<T>(path);
    }

    private void AddNodeWarning<T>(List<string> warnings, NodePath path, string fieldName) where T : Node
    {
        if (string.IsNullOrWhiteSpace(path.ToString()))
        {
            warnings.Add($"{fieldName} is empty.");
            return;
        }

        // Resolving as plain Node first lets a wrong type be reported separately from a missing
        // node.
        var node = ResolveNode<Node>(path);
        if (node == null)
        {
            warnings.Add($"{fieldName} '{path}' could not be resolved.");
            return;
        }

        if (node is not T)
        {
            warnings.Add($"{fieldName} '{path}' should point to {typeof(T).Name} but points to {node.GetType().Name}.");
        }
    }

    private void AddPivotChildWarning(List<string> warnings, NodePath path, string fieldName)
    {
        var pivot = ResolveNode<Node3D>(PivotPath);
        var node = ResolveNode<Node>(path);
        if (pivot == null || node == null)
            return;

        // Walks up the parents from the target node. Reaching the pivot passes, and this includes
        // the case where the pivot is the door itself. Reaching the door first, or running out of
        // parents, adds the warning.
        Node? current = node;
        while (current != null)
        {
            if (current == pivot)
                return;

            if (current == this)
                break;

            current = current.GetParent();
        }

        warnings.Add($"{fieldName} should be under PivotPath so it follows the door rotation.");
    }
}
