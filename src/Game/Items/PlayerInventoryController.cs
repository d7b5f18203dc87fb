using ButlersMansion.Core.Logging;
using ButlersMansion.Game.Pawn;
using ButlersMansion.Match.Items;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Network.Transport;
using Godot;

namespace ButlersMansion.Game.Items;

/// <summary>
/// The pawn's inventory node. On the local pawn it turns the player's input into inventory
/// requests for the server (number keys equip a slot, the drop key drops the equipped item,
/// shift-click uses it); on every pawn it shows the owner's equipped item at the pawn's
/// <see cref="PlayerPawn.HeldItemAnchor"/>.
/// </summary>
public partial class PlayerInventoryController : Node
{
    /// <summary>Drops the equipped item.</summary>
    [Export] public Key DropKey { get; set; } = Key.G;

    private PlayerPawn? _pawn;
    private InventorySystem? _inventory;
    private INetTransport? _transport;
    private Node3D? _heldView;
    private string _heldInstanceId = string.Empty;

    /// <summary>
    /// Instance id of the item shown in hand, or empty when the hand is empty.
    /// </summary>
    public string HeldInstanceId => _heldInstanceId;

    /// <summary>
    /// The node made from the held item's <see cref="ItemDefinition.HeldScene"/>, or null.
    /// </summary>
    public Node3D? HeldView => _heldView;

    public void Initialize(PlayerPawn pawn, InventorySystem inventory, INetTransport transport)
    {
        _pawn = pawn;
        _inventory = inventory;
        _transport = transport;
        _inventory.Changed += RefreshHeldItem;
        RefreshHeldItem();
    }

    public void Shutdown()
    {
        // The inventory may already be freed when the match is torn down before the pawn.
        if (_inventory != null && GodotObject.IsInstanceValid(_inventory))
            _inventory.Changed -= RefreshHeldItem;

        _inventory = null;
        ClearHeldView();
    }

    /// <summary>
    /// Called by the pawn with the local player's unhandled input. The server checks every
    /// request, so nothing is filtered here beyond the keys themselves.
    /// </summary>
    public void HandleInput(InputEvent @event)
    {
        if (_transport == null)
            return;

        // Key repeats are dropped, so holding a key sends one request.
        if (@event is InputEventKey { Pressed: true, Echo: false } key)
        {
            var keycode = key.PhysicalKeycode != Key.None ? key.PhysicalKeycode : key.Keycode;

            // Keys 1..4 equip slots 0..3.
            if (keycode >= Key.Key1 && keycode < Key.Key1 + InventorySystem.SlotCount)
            {
                _transport.SendPacketToServer(new InventoryEquipRequestPacket { SlotIndex = (int)(keycode - Key.Key1) });
                return;
            }

            if (keycode == DropKey)
                _transport.SendPacketToServer(new InventoryDropRequestPacket());

            return;
        }

        if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left, ShiftPressed: true })
            _transport.SendPacketToServer(new InventoryUseRequestPacket());
    }

    /// <summary>
    /// Rebuilds the hand view when the owner's equipped item changes, and hands the current entry
    /// to every <see cref="IItemHeldView"/> in it.
    /// </summary>
    private void RefreshHeldItem()
    {
        if (_pawn == null || _inventory == null || !GodotObject.IsInstanceValid(_pawn))
            return;

        var item = _inventory.GetEquippedItem(_pawn.OwnerPeerId);
        ItemDefinition? definition = null;

        if (item == null || !_inventory.TryGetDefinition(item.DefinitionId, out definition) || definition?.HeldScene == null)
        {
            ClearHeldView();
            return;
        }

        if (item.InstanceId != _heldInstanceId || _heldView == null || !GodotObject.IsInstanceValid(_heldView))
        {
            ClearHeldView();

            if (definition.HeldScene.Instantiate() is not Node3D view)
            {
                Log.Warn("Inventory", $"Held scene of '{definition.EffectiveItemId}' has no 3D root");
                return;
            }

            view.Position = definition.HeldLocalPosition;
            view.RotationDegrees = definition.HeldLocalRotationDegrees;
            view.Scale = definition.HeldLocalScale;
            _pawn.HeldItemAnchor.AddChild(view);
            _heldView = view;
            _heldInstanceId = item.InstanceId;
        }

        NotifyHeldViews(_heldView, definition, item);
    }

    private void ClearHeldView()
    {
        if (_heldView != null && GodotObject.IsInstanceValid(_heldView))
            _heldView.QueueFree();

        _heldView = null;
        _heldInstanceId = string.Empty;
    }

    private static void NotifyHeldViews(Node node, ItemDefinition definition, InventoryItemEntry item)
    {
        if (node is IItemHeldView view)
            view.ApplyHeldItemState(definition, item);

        foreach (var child in node.GetChildren())
            NotifyHeldViews(child, definition, item);
    }
}
