/*
 * Pairs a client-side lobby map slot with its server counterpart. The client node shows a wax mesh
 * only while its map is selected, and the server object lets living players tap to select that map
 * during the Prepare phase.
 */
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.World;
using ButlersMansion.Network.Protocol;
using Godot;

namespace ButlersMansion.Game.World.Lobby;

public partial class MapSlotObject : InteractableObject
{
	[Export] public string MapId { get; set; } = string.Empty;
	[Export] public NodePath WaxNodePath { get; set; } = new();

	private Node3D? _wax;
	private IClientInteractionRuntime? _interactions;

	public MapSlotObject()
	{
		InteractionLabel = "Select map";
	}

	public override IServerWorldObject? CreateServerObject() => new ServerMapSlot(EffectiveObjectId, GlobalPosition, MapId);

	public override void _Ready()
	{
		base._Ready();
		if (!string.IsNullOrEmpty(WaxNodePath))
		{
			_wax = GetNodeOrNull<Node3D>(WaxNodePath);
		}

		// Subscribes to selection changes; _ExitTree removes the handler so the runtime keeps no
		// reference to a freed node.
		_interactions = ClientInteractionRuntimeLookup.Find(this);
		if (_interactions is not null)
		{
			_interactions.MapSelectionChanged += UpdateWax;
		}

		// Syncs the wax with the current selection, since no change event may fire; without a
		// runtime the wax stays hidden.
		UpdateWax();
	}

	public override void _ExitTree()
	{
		if (_interactions is not null)
		{
			_interactions.MapSelectionChanged -= UpdateWax;
		}
		_interactions = null;
		base._ExitTree();
	}

	public override InteractionDescriptor? GetClientDescriptor(in InteractionContext ctx) => _interactions?.DescribeMapSlot(ctx, DisplayName);

	private void UpdateWax()
	{
		if (_wax is null)
		{
			return;
		}

		_wax.Visible = _interactions?.IsMapSelected(MapId) ?? false;
	}
}

public sealed class ServerMapSlot(string id, Vector3 position, string mapId) : IServerWorldObject, IInteractableTap, IServerWorldObjectPhaseGate
{
	public string Id { get; } = id;
	public Vector3 Position { get; } = position;
	public string MapId { get; } = mapId;

	public bool CanInteractInPhase(MatchPhase phase) => phase == MatchPhase.Prepare;

	public InteractionDescriptor? GetDescriptor(in InteractionContext ctx)
	{
		return !ctx.IsAlive
			? null
			: InteractionDescriptor.Tap("Select map");
	}

	public void OnTap(int peerId, IServerWorldRuntime hub) => hub.ServerSelectMap(peerId, MapId);

	/// <summary>
	/// The interface overload forwards to the public one, so both paths select the same map.
	/// </summary>
	void IInteractableTap.OnTap(int peerId, WorldObjects hub) => OnTap(peerId, hub);

	public IPacket? BuildStatePacket() => null;
}
