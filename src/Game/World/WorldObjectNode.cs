/*
 * Base node for scene objects that create a server-side object and re-emit that object's events as
 * the EventFired signal. The id comes from SceneIdentity, resolved from ObjectId, and is cached.
 * Both interface ObjectId members return that cached value. At runtime, _Ready builds a relay that
 * forwards event keys to the signal. Entering and leaving the tree binds and unbinds the relay, so
 * the node can be moved between trees.
 */
#nullable enable

using Godot;

namespace ButlersMansion.Game.World;

public abstract partial class WorldObjectNode : Node3D, IWorldObjectSource, IWorldObjectEventEmitter
{
    [Export]
    public string ObjectId { get; set; } = string.Empty;

    [Signal]
    public delegate void EventFiredEventHandler(string eventKey);

    private WorldObjectEventRelay? _eventRelay;

    private string? _effectiveObjectId;

    public abstract IServerWorldObject CreateServerObject();

    /// <summary>
    /// The lazy getter lets callers read the id before _Ready, and _Ready then stores a freshly
    /// resolved value.
    /// </summary>
    public string EffectiveObjectId =>
        _effectiveObjectId ??= SceneIdentity.Resolve(this, ObjectId, "world_object");

    string IWorldObjectSource.ObjectId => EffectiveObjectId;

    string IWorldObjectEventEmitter.ObjectId => EffectiveObjectId;

    public override void _Ready()
    {
        if (Engine.IsEditorHint())
        {
            return;
        }

        _effectiveObjectId = SceneIdentity.Resolve(this, ObjectId, "world_object");
        // The relay reads the id through a delegate rather than a copied string, so it always sees
        // the cached value.
        _eventRelay = new WorldObjectEventRelay(
            this,
            () => EffectiveObjectId,
            eventKey => EmitSignal(SignalName.EventFired, eventKey));
        _eventRelay.BindFromOwningMatch();
    }

    public override void _EnterTree()
    {
        // The relay is created in _Ready; on later entries into the tree it is bound again here.
        if (Engine.IsEditorHint())
        {
            return;
        }

        // Godot calls _EnterTree before _Ready, so on the first entry _eventRelay is still null
        // and nothing is bound here.
        _eventRelay?.BindFromOwningMatch();
    }

    public override void _ExitTree()
    {
        if (Engine.IsEditorHint())
        {
            return;
        }

        _eventRelay?.Unbind();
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
