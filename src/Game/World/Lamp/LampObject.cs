using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Game.World.Lamp;

/// <summary>
/// Scene node of a lamp that light switches and knobs link to. The <see cref="ServerLamp"/> it
/// creates owns the on/off state; this node shows or hides its light as the hub's lamp state says.
/// </summary>
[Tool]
[GlobalClass]
public partial class LampObject : WorldObjectNode
{
    [ExportGroup("Lamp")]
    [Export] public bool StartsOn { get; set; } = true;

    /// <summary>Node shown while the lamp is on, e.g. its Light3D; empty shows nothing.</summary>
    [Export] public NodePath LightPath { get; set; } = new("Light");

    private Node3D? _light;
    private IClientWorldRuntime? _worldRuntime;

    /// <summary>Whether this client shows the lamp on.</summary>
    public bool IsOn { get; private set; }

    public override IServerWorldObject CreateServerObject() =>
        new ServerLamp(EffectiveObjectId, GlobalPosition, StartsOn);

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint())
            return;

        _light = string.IsNullOrWhiteSpace(LightPath.ToString()) ? null : GetNodeOrNull<Node3D>(LightPath);
        // Kept so _ExitTree unsubscribes from the runtime it subscribed to.
        _worldRuntime = ClientWorldRuntimeLookup.Find(this);
        if (_worldRuntime != null)
        {
            _worldRuntime.StateChanged += OnHubStateChanged;
            ApplyState(_worldRuntime.TryGetState(EffectiveObjectId, out LampStatePacket state) ? state.IsOn : StartsOn);
        }
        else
        {
            ApplyState(StartsOn);
        }
    }

    public override void _ExitTree()
    {
        if (_worldRuntime != null)
            _worldRuntime.StateChanged -= OnHubStateChanged;
        _worldRuntime = null;
        base._ExitTree();
    }

    private void OnHubStateChanged(string id, IWorldObjectStatePacket packet)
    {
        // Every object's state arrives here; only this lamp's state applies.
        if (id != EffectiveObjectId || packet is not LampStatePacket state)
            return;
        ApplyState(state.IsOn);
    }

    private void ApplyState(bool isOn)
    {
        IsOn = isOn;
        if (_light != null && GodotObject.IsInstanceValid(_light))
            _light.Visible = isOn;
    }
}
