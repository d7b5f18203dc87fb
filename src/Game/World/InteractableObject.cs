using ButlersMansion.Game.Chores;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Match.World;
using Godot;

namespace ButlersMansion.Game.World;

/// <summary>
/// Base class for every interactable scene node. Subclasses supply their
/// server-side object through <see cref="CreateServerObject"/> and may override
/// <see cref="GetClientDescriptor"/> to change how the interaction is offered.
/// </summary>
[GlobalClass]
public abstract partial class InteractableObject : StaticBody3D, IWorldObjectSource, IWorldObjectEventEmitter, IClientInteractable
{
    [Signal]
    public delegate void EventFiredEventHandler(string eventKey);

    [Export] public string ObjectId { get; set; } = string.Empty;
    [Export] public string InteractionLabel { get; set; } = "Interact";

    /// <summary>
    /// Name of the object shown as the prompt's target, e.g. "Wardrobe"; empty shows no target.
    /// </summary>
    [Export] public string DisplayName { get; set; } = string.Empty;

    private string _effectiveObjectId;

    private WorldObjectEventRelay _eventRelay;

    /// <summary>
    /// Lazy fallback so the id is usable before _Ready runs; _Ready then recomputes it once the
    /// node is in the tree.
    /// </summary>
    public string EffectiveObjectId => _effectiveObjectId ??=
        SceneIdentity.Resolve(this, ObjectId, "world_object");

    /// <summary>
    /// The client world of the owning match, found through the node's ancestors; null outside a
    /// match (e.g. in the editor).
    /// </summary>
    protected IClientWorldRuntime? ClientWorldRuntime => ClientWorldRuntimeLookup.Find(this);

    string IWorldObjectSource.ObjectId => EffectiveObjectId;
    string IWorldObjectEventEmitter.ObjectId => EffectiveObjectId;

    public abstract IServerWorldObject CreateServerObject();

    /// <summary>
    /// Joins the interactables group and starts relaying hub events addressed to this object.
    /// </summary>
    public override void _Ready()
    {
        // Skip registry lookups while running inside the editor.
        if (Engine.IsEditorHint())
            return;

        AddToGroup("interactables");
        // Recomputed here because a value cached before entering the tree may have been built from
        // a path outside the World root.
        _effectiveObjectId = SceneIdentity.Resolve(this, ObjectId, "world_object");
        // The id is read through a delegate, so every event is matched against the current
        // EffectiveObjectId.
        _eventRelay = new WorldObjectEventRelay(this, () => EffectiveObjectId, eventKey =>
            EmitSignal(SignalName.EventFired, eventKey));
        _eventRelay.BindFromOwningMatch();
    }

    public override void _EnterTree()
    {
        // The relay is created in _Ready; on later entries into the tree it is bound again here.
        if (Engine.IsEditorHint())
            return;

        _eventRelay?.BindFromOwningMatch();
    }

    public override void _ExitTree()
    {
        if (Engine.IsEditorHint())
            return;

        // Null-conditional because _Ready may have returned early, leaving no relay to unbind.
        _eventRelay?.Unbind();
    }

    /// <inheritdoc />
    public virtual InteractionDescriptor? GetClientDescriptor(in InteractionContext ctx)
    {
        // Dead players are offered nothing; living players get a tap with InteractionLabel.
        return ctx.IsAlive ? InteractionDescriptor.Tap(InteractionLabel) : null;
    }

    public void ConnectEventFired(Callable handler)
    {
        WorldObjectEventRelay.Connect(this, SignalName.EventFired, handler);
    }

    public void DisconnectEventFired(Callable handler)
    {
        WorldObjectEventRelay.Disconnect(this, SignalName.EventFired, handler);
    }
}
