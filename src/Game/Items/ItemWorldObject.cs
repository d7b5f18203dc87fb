/*
 * A physics item lying in the world, whose visibility, pose and motion are set from host state
 * rather than by local play. On ready it resolves a stable id, records each collision object's
 * layer and mask once, and starts visible but frozen. ApplyState, DropFromServer, PlaceFromServer
 * and FreezeAsSettled all go through SetWorldActive, which switches visibility, freezing and
 * collision together. ApplyState then passes the entry to every IItemWorldView in the subtree.
 * CreateServerObject builds the host-side counterpart under the same id.
 */
using ButlersMansion.Game.World;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Match;
using ButlersMansion.Match.Items;
using ButlersMansion.Network.Protocol.Packets;
using Godot;
using System;
using System.Collections.Generic;

namespace ButlersMansion.Game.Items;

public partial class ItemWorldObject : RigidBody3D, IWorldObjectSource, IClientInteractable {
    [ExportGroup("Item")]
    /// <summary>
    /// Unique host-authoritative object id when this item is spawned at runtime.
    /// Scene-authored items can leave this empty and let SceneIdentity assign a stable path-based id.
    /// </summary>
    [Export] public string ObjectId { get; set; } = string.Empty;

    /// <summary>Shared catalog entry this scene node represents.</summary>
    [Export] public ItemDefinition? Definition { get; set; }

    /// <summary>Default world action shown to players. Examples: Pick up, Read, Sit, Press.</summary>
    [Export] public string InteractionVerb { get; set; } = "Pick up";

    private string? _effectiveObjectId;
    /// <summary>
    /// Keeps the capture to one pass, so a later _Ready after SetWorldActive(false) cannot record
    /// zeroed layers as the originals.
    /// </summary>
    private bool _capturedHome;

    /// <summary>
    /// Resolved on first access, so the id is usable even before _Ready runs.
    /// </summary>
    public string EffectiveObjectId => _effectiveObjectId ??= SceneIdentity.Resolve(this, ObjectId, "item");
    string IWorldObjectSource.ObjectId => EffectiveObjectId;

    public override void _Ready() {
        AddToGroup("interactables");
        // Overwrites any value cached earlier by the lazy getter.
        _effectiveObjectId = SceneIdentity.Resolve(this, ObjectId, "item");

        if (!_capturedHome) {
            CaptureCollisionStates();
            _capturedHome = true;
        }

        // While Freeze is true, the body acts as a static body rather than a kinematic one.
        FreezeMode = FreezeModeEnum.Static;
        SetWorldActive(active: true, simulate: false);
    }

    public IServerWorldObject CreateServerObject() {
        return new ServerWorldItem(EffectiveObjectId, Definition, GlobalPosition);
    }

    public InteractionDescriptor? GetClientDescriptor(in InteractionContext ctx) {
        // A null descriptor means no prompt is shown to this player.
        if (!ctx.IsAlive || Definition == null) {
            return null;
        }

        // If no match or inventory is found, the free-slot check is skipped and the prompt still
        // appears.
        InventorySystem? inventory = MatchNodeLookup.FindMatch(this)?.Inventory;
        if (inventory != null && !inventory.HasFreeSlot(ctx.PeerId)) {
            return null;
        }

        // For example, verb "Pick up" and display name "Lamp" give "Pick up Lamp".
        return InteractionDescriptor.Tap($"{InteractionVerb} {Definition.EffectiveDisplayName}");
    }

    public void ApplyState(ItemDefinition definition, InventoryItemEntry item) {
        // Items held in an inventory are hidden and lose collision, and their views are not
        // notified.
        if (!item.IsInWorld) {
            SetWorldActive(active: false, simulate: false);
            return;
        }

        SetWorldActive(active: true, simulate: item.IsSimulating);
        GlobalPosition = new Vector3(item.X, item.Y, item.Z);
        GlobalRotation = new Vector3(item.RotationX, item.RotationY, item.RotationZ);
        LinearVelocity = new Vector3(item.VelocityX, item.VelocityY, item.VelocityZ);
        AngularVelocity = new Vector3(item.AngularVelocityX, item.AngularVelocityY, item.AngularVelocityZ);
        // Sleeping matches the simulate flag after the entry's velocities are applied.
        Sleeping = !item.IsSimulating;
        NotifyWorldViews(definition, item);
    }

    public void SetWorldActive(bool active, bool simulate = false) {
        Visible = active;
        // Freeze and Sleeping stay true unless the item is both active and simulating.
        Freeze = !active || !simulate;
        Sleeping = !active || !simulate;
        if (!simulate) {
            LinearVelocity = Vector3.Zero;
            AngularVelocity = Vector3.Zero;
        }
        // Collision layers come back only when the item is active.
        ApplyCollisionActive(active);
    }

    public void DropFromServer(Vector3 position, Vector3 rotation, Vector3 velocity, Vector3 angularVelocity) {
        SetWorldActive(active: true, simulate: true);
        GlobalPosition = position;
        GlobalRotation = rotation;
        LinearVelocity = velocity;
        AngularVelocity = angularVelocity;
        // Woken so the thrown velocity takes effect at once.
        Sleeping = false;
    }

    public void PlaceFromServer(Vector3 position, Vector3 rotation) {
        SetWorldActive(active: true, simulate: false);
        GlobalPosition = position;
        GlobalRotation = rotation;
        LinearVelocity = Vector3.Zero;
        AngularVelocity = Vector3.Zero;
        Sleeping = true;
    }

    public void FreezeAsSettled() {
        SetWorldActive(active: true, simulate: false);
    }

    /// <summary>
    /// Holds the original layer and mask of one collision object in this subtree.
    /// </summary>
    private readonly record struct CollisionState(CollisionObject3D Object, uint CollisionLayer, uint CollisionMask);
    private readonly List<CollisionState> _collisionStates = new();

    private void CaptureCollisionStates() {
        _collisionStates.Clear();
        foreach (Node node in WalkTree(this)) {
            if (node is CollisionObject3D collisionObject) {
                _collisionStates.Add(new CollisionState(collisionObject, collisionObject.CollisionLayer, collisionObject.CollisionMask));
            }
        }
    }

    private void ApplyCollisionActive(bool active) {
        foreach (CollisionState state in _collisionStates) {
            // Skips collision objects that were freed after capture.
            if (GodotObject.IsInstanceValid(state.Object)) {
                // A zero layer and mask means the object neither is detected by others nor detects
                // anything.
                state.Object.CollisionLayer = active ? state.CollisionLayer : 0;
                state.Object.CollisionMask = active ? state.CollisionMask : 0;
            }
        }
    }

    private void NotifyWorldViews(ItemDefinition definition, InventoryItemEntry item) {
        NotifyWorldViewsRecursive(this, definition, item);
    }

    /// <summary>
    /// Depth-first from this node, each parent before its children.
    /// </summary>
    private static void NotifyWorldViewsRecursive(Node node, ItemDefinition definition, InventoryItemEntry item) {
        if (node is IItemWorldView view) {
            view.ApplyWorldItemState(definition, item);
        }
        foreach (Node child in node.GetChildren()) {
            NotifyWorldViewsRecursive(child, definition, item);
        }
    }

    /// <summary>
    /// Lazy pre-order walk that includes the root itself.
    /// </summary>
    private static IEnumerable<Node> WalkTree(Node root) {
        yield return root;
        foreach (Node child in root.GetChildren()) {
            foreach (Node descendant in WalkTree(child)) {
                yield return descendant;
            }
        }
    }
}
