/*
 * Keeps the match's item and per-player slot state on the server and mirrors it on clients. The
 * server creates an entry for each item node found in the loaded scene and for each item spawned
 * from the catalog. It changes those entries on pickup, equip, drop, use, death, disconnect and
 * reset, and after each change it broadcasts a full InventoryStatePacket. Clients replace their
 * tables from each packet and push every entry onto its world node. Thrown items are tracked each
 * physics tick until they stay slow briefly and are frozen, and snapshots reuse the same packet
 * through MessagePack.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using ButlersMansion.Core.Logging;
using ButlersMansion.Game.Items;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Scenes;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Sessions;
using MessagePack;

namespace ButlersMansion.Match.Items;

public partial class InventorySystem : MatchSystem, ISnapshotContributor, IServerPrepareResettable
{
    /// <summary>
    /// Fixed slot count per player. Slot arrays of any other length are resized to it by
    /// NormalizeSlots. EquippedSlot is meaningful only in 0 to 3, and -1 means nothing is equipped.
    /// </summary>
    public const int SlotCount = 4;
    /// <summary>
    /// A thrown item counts as slow when its linear speed is at most 0.08 and its angular speed at
    /// most 0.18, both as Godot velocity lengths. It must stay that way for SettleDelayMs before it
    /// is frozen. For example, if it first drops below both limits at tick 1000 ms, it freezes on
    /// the first tick at or after 1350 ms.
    /// </summary>
    private const float LinearSettleSpeed = 0.08f;
    private const float AngularSettleSpeed = 0.18f;
    private const ulong SettleDelayMs = 350;

    /// <summary>
    /// Snapshot bytes are deserialized with MessagePack's untrusted-data security settings, which
    /// limit object graph depth and use collision-resistant hashing for dictionary keys.
    /// </summary>
    private static readonly MessagePackSerializerOptions MsgPackOpts = MessagePack.Resolvers.StandardResolver.Options.WithSecurity(MessagePackSecurity.UntrustedData);

    /// <summary>
    /// The item catalog resource: every item the match can spawn at runtime, with its world scene.
    /// </summary>
    public const string CatalogPath = "res://src/Game/Items/item_catalog.tres";

    /// <summary>
    /// Loaded once in _Ready. Its definitions are seeded back into _definitions every time
    /// ClearSceneState runs.
    /// </summary>
    private readonly ItemCatalogStore _catalog = new();

    /// <summary>
    /// Keyed by definition id (EffectiveItemId). When several nodes or catalog entries share an id,
    /// the last one written wins.
    /// </summary>
    private readonly Dictionary<string, ItemDefinition> _definitions = new();
    /// <summary>
    /// World nodes, home poses and settle timers are keyed by world object id. Every entry created
    /// here uses the same string for instance id and world object id, so lookups by either key
    /// agree.
    /// </summary>
    private readonly Dictionary<string, ItemWorldObject> _worldNodes = new();
    /// <summary>
    /// Authoritative item table on the server. On clients it is rebuilt from scratch by every state
    /// packet.
    /// </summary>
    private readonly Dictionary<string, InventoryItemEntry> _items = new();
    private readonly Dictionary<string, Vector3> _homePositions = new();
    private readonly Dictionary<string, Vector3> _homeRotations = new();
    /// <summary>
    /// Tick time at which an item first became slow. The timer is removed whenever the item speeds
    /// up again, is picked up, dropped, reset or frozen.
    /// </summary>
    private readonly Dictionary<string, ulong> _settleStartedAtMs = new();
    /// <summary>
    /// Inventories by peer id. GetInventory creates them on demand.
    /// </summary>
    private readonly Dictionary<int, PlayerInventoryEntry> _inventories = new();
    /// <summary>
    /// Earliest tick time at which the next broadcast for still-moving items may be sent.
    /// </summary>
    private ulong _nextMovingBroadcastAtMs;
    /// <summary>
    /// Refreshed in _Ready, RegisterFromScene and ResetForSceneSwap. Every Server* method and
    /// request handler returns early when it is false.
    /// </summary>
    private bool _isServer;

    public string SnapshotKey => "inventory";
    public int SnapshotOrder => 35;
    public int PrepareResetOrder => MatchLifecycleResetOrder.PrepareInventory;
    private const ulong MovingBroadcastIntervalMs = 250;

    /// <summary>
    /// Raised after state is broadcast on the server and after a packet or snapshot is applied.
    /// </summary>
    public event System.Action? Changed;

    /// <summary>
    /// Raised when a peer takes an item out of the world: on the server at the pickup, on clients
    /// when a state update shows it.
    /// </summary>
    public event System.Action<InventoryPickupEvent>? WorldItemPickedUp;

    /// <summary>
    /// The loaded item catalog, or null when its resource is missing.
    /// </summary>
    public ItemCatalog? Catalog => _catalog.Catalog;

    /// <summary>
    /// The state packet is routed to ApplyState, and the three request packets go to server
    /// handlers. Those handlers also check _isServer themselves. Disconnect and alive-change events
    /// are hooked only on the server, because the handlers drop items and mutate authoritative
    /// state.
    /// </summary>
    public override void _Ready()
    {
        _isServer = Services.Transport.IsServer;
        _catalog.Load(CatalogPath);
        Services.PacketRouter.OnClient<InventoryStatePacket>(this, ApplyState);
        Services.PacketRouter.OnServer<InventoryEquipRequestPacket>(this, HandleEquipRequest);
        Services.PacketRouter.OnServer<InventoryDropRequestPacket>(this, HandleDropRequest);
        Services.PacketRouter.OnServer<InventoryUseRequestPacket>(this, HandleUseRequest);

        if (_isServer)
        {
            Services.Transport.PeerDisconnected += OnPeerDisconnected;
            Match.Players.ServerAliveChanged += OnServerAliveChanged;
        }
    }

    /// <summary>
    /// Unhooks the transport and roster events using the current _isServer value, matching the
    /// condition used when they were hooked.
    /// </summary>
    public override void _ExitTree()
    {
        Services.PacketRouter.UnsubscribeOwner(this);

        if (_isServer)
        {
            Services.Transport.PeerDisconnected -= OnPeerDisconnected;
            Match.Players.ServerAliveChanged -= OnServerAliveChanged;
        }
    }

    /// <summary>
    /// Rebuilds all state from the item nodes under root, after clearing everything. Nodes without
    /// a definition or with a blank id are logged and skipped. Clients record definitions, nodes
    /// and home poses but create no item entries; those arrive later in server packets.
    /// </summary>
    public void RegisterFromScene(Node root)
    {
        _isServer = Services.Transport.IsServer;
        ClearSceneState();

        var count = 0;

        foreach (var node in WalkTree(root))
        {
            if (node is not ItemWorldObject itemObject)
                continue;

            if (itemObject.Definition == null)
            {
                Log.Warn("Inventory", $"Item world object '{itemObject.GetPath()}' has no definition");
                continue;
            }

            var definition = itemObject.Definition;
            var itemId = definition.EffectiveItemId;

            if (string.IsNullOrWhiteSpace(itemId))
            {
                Log.Warn("Inventory", $"Item world object '{itemObject.GetPath()}' has an empty item id");
                continue;
            }

            _definitions[itemId] = definition;
            // If two nodes share an object id, the later one in tree order replaces the earlier
            // one in all three maps.
            _worldNodes[itemObject.EffectiveObjectId] = itemObject;
            _homePositions[itemObject.EffectiveObjectId] = itemObject.GlobalPosition;
            _homeRotations[itemObject.EffectiveObjectId] = itemObject.GlobalRotation;

            if (_isServer)
            {
                // Each scene item starts in the world, unowned (owner and slot -1), not
                // simulating, and at the node's current pose.
                _items[itemObject.EffectiveObjectId] = new InventoryItemEntry
                {
                    InstanceId = itemObject.EffectiveObjectId,
                    DefinitionId = itemId,
                    WorldObjectId = itemObject.EffectiveObjectId,
                    OwnerPeerId = -1,
                    SlotIndex = -1,
                    IsInWorld = true,
                    IsSimulating = false,
                    X = itemObject.GlobalPosition.X,
                    Y = itemObject.GlobalPosition.Y,
                    Z = itemObject.GlobalPosition.Z,
                    RotationX = itemObject.GlobalRotation.X,
                    RotationY = itemObject.GlobalRotation.Y,
                    RotationZ = itemObject.GlobalRotation.Z,
                };

                itemObject.SetWorldActive(true, false);
            }

            count++;
        }

        if (_isServer)
            Log.Info("Inventory", $"Registered {count} item instance(s) from scene");

        // On a client, _items is still empty at this point, so no node changes until the first
        // state packet arrives.
        ApplyWorldItemStates();
        Changed?.Invoke();
    }

    /// <summary>
    /// Clears all state and reseeds catalog definitions without registering any nodes. Use it when
    /// the next scene's items will be registered or spawned separately.
    /// </summary>
    public void ResetForSceneSwap()
    {
        _isServer = Services.Transport.IsServer;
        ClearSceneState();
        Changed?.Invoke();
    }

    public bool TryGetDefinition(string definitionId, out ItemDefinition? definition)
        => _definitions.TryGetValue(definitionId, out definition);

    public bool TryGetItem(string instanceId, out InventoryItemEntry? item)
        => _items.TryGetValue(instanceId, out item);

    /// <summary>
    /// GetInventory creates and stores an empty inventory for a peer it has not seen. Such a peer
    /// therefore always reports a free slot.
    /// </summary>
    public bool HasFreeSlot(int peerId)
    {
        var inventory = GetInventory(peerId);

        for (var i = 0; i < SlotCount; i++)
        {
            if (string.IsNullOrEmpty(inventory.Slots[i]))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns an empty array when nothing is equipped, when the equipped slot is empty, or when
    /// its item or definition is unknown. Otherwise it returns the definition's
    /// NormalizedCapabilities.
    /// </summary>
    public string[] GetEquippedCapabilities(int peerId)
    {
        var inventory = GetInventory(peerId);

        if (inventory.EquippedSlot < 0 || inventory.EquippedSlot >= SlotCount)
            return System.Array.Empty<string>();

        var itemId = inventory.Slots[inventory.EquippedSlot];

        if (string.IsNullOrEmpty(itemId))
            return System.Array.Empty<string>();

        if (!_items.TryGetValue(itemId, out var item))
            return System.Array.Empty<string>();

        if (!_definitions.TryGetValue(item.DefinitionId, out var definition))
            return System.Array.Empty<string>();

        return definition.NormalizedCapabilities;
    }

    /// <summary>
    /// Follows the same lookup chain as GetEquippedCapabilities but returns the stored entry
    /// itself. Changes made to it by callers, as in item behaviors, alter the authoritative state
    /// directly.
    /// </summary>
    public InventoryItemEntry? GetEquippedItem(int peerId)
    {
        var inventory = GetInventory(peerId);

        if (inventory.EquippedSlot < 0 || inventory.EquippedSlot >= SlotCount)
            return null;

        var itemId = inventory.Slots[inventory.EquippedSlot];

        if (string.IsNullOrEmpty(itemId))
            return null;

        return _items.TryGetValue(itemId, out var item) ? item : null;
    }

    /// <summary>
    /// Never returns null. A stored inventory is normalized before it is returned. A new one gets
    /// four null slots, which every slot check treats as empty, and EquippedSlot -1.
    /// </summary>
    public PlayerInventoryEntry GetInventory(int peerId)
    {
        if (_inventories.TryGetValue(peerId, out var inventory))
        {
            NormalizeSlots(inventory);
            return inventory;
        }

        inventory = new PlayerInventoryEntry
        {
            PeerId = peerId,
            Slots = new string[SlotCount],
            EquippedSlot = -1,
        };

        _inventories[peerId] = inventory;
        return inventory;
    }

    /// <summary>
    /// Rejects the pickup without changing anything if the caller is a client, the peer fails
    /// CanPeerUseInventory, the item is unknown, the item is already held or out of the world, or
    /// no slot is free. On success the item goes into the first free slot.
    /// </summary>
    public bool ServerTryPickupWorldItem(int peerId, string worldObjectId)
    {
        if (!_isServer)
            return false;

        if (!CanPeerUseInventory(peerId, "pickup"))
            return false;

        if (!_items.TryGetValue(worldObjectId, out var item))
        {
            Log.Warn("Inventory", $"Peer {peerId} tried to pick up unknown item '{worldObjectId}'");
            return false;
        }

        if (!item.IsInWorld || item.OwnerPeerId >= 0)
        {
            Log.Warn("Inventory", $"Peer {peerId} tried to pick up unavailable item '{worldObjectId}'");
            return false;
        }

        var inventory = GetInventory(peerId);
        var freeSlot = FirstFreeSlot(inventory);

        if (freeSlot < 0)
        {
            Log.Warn("Inventory", $"Peer {peerId} tried to pick up '{worldObjectId}' with full inventory");
            return false;
        }

        inventory.Slots[freeSlot] = item.InstanceId;

        // A pickup auto-equips only when nothing is equipped. For example, slots [a, "", b, ""]
        // with slot 0 equipped take the item into slot 1 and keep slot 0 equipped. An empty
        // inventory takes it into slot 0 and equips it.
        if (inventory.EquippedSlot < 0)
            inventory.EquippedSlot = freeSlot;

        item.OwnerPeerId = peerId;
        item.SlotIndex = freeSlot;
        item.IsInWorld = false;
        item.IsSimulating = false;
        // Clearing velocities and the settle timer stops a pickup made while the item was still
        // flying from leaving a pending freeze or motion in the entry.
        item.VelocityX = item.VelocityY = item.VelocityZ = 0f;
        item.AngularVelocityX = item.AngularVelocityY = item.AngularVelocityZ = 0f;
        _settleStartedAtMs.Remove(item.InstanceId);

        if (_worldNodes.TryGetValue(item.WorldObjectId, out var worldNode))
            worldNode.SetWorldActive(false, false);

        Log.Info("Inventory", $"Peer {peerId} picked up '{item.InstanceId}' into slot {freeSlot}");
        // Clients receive the new state before server-side listeners hear of the pickup. Clients
        // raise their own pickup event from the packet in ApplyState.
        BroadcastState();
        WorldItemPickedUp?.Invoke(new InventoryPickupEvent(peerId, item.InstanceId));
        return true;
    }

    /// <summary>
    /// Drops whatever is in the equipped slot. It returns false without changing anything when the
    /// slot is empty or out of range, when the item or its definition is unknown, or when the
    /// definition fails HasCapability for requiredCapability.
    /// </summary>
    public bool ServerDropEquippedItem(int peerId, string? requiredCapability = null)
    {
        if (!_isServer)
            return false;

        if (!CanPeerUseInventory(peerId, "drop"))
            return false;

        var inventory = GetInventory(peerId);
        var slot = inventory.EquippedSlot;

        if (slot < 0 || slot >= SlotCount || string.IsNullOrEmpty(inventory.Slots[slot]))
            return false;

        var itemId = inventory.Slots[slot];

        if (!_items.TryGetValue(itemId, out var item))
            return false;

        if (!_definitions.TryGetValue(item.DefinitionId, out var definition))
            return false;

        if (!ItemCapabilityMatches(definition, requiredCapability))
            return false;

        DropItemFromSlot(peerId, inventory, slot, item, definition);
        Log.Info("Inventory", $"Peer {peerId} dropped '{item.InstanceId}'");
        BroadcastState();
        return true;
    }

    /// <summary>
    /// Has no permission check, so dead or disconnecting peers still lose their items. A peer
    /// without a stored inventory is left alone. Slots whose entry or definition cannot be found
    /// are skipped.
    /// </summary>
    public void ServerDropAllItems(int peerId)
    {
        if (!_isServer)
            return;

        if (!_inventories.TryGetValue(peerId, out var inventory))
            return;

        var changed = false;

        for (var slot = 0; slot < SlotCount; slot++)
        {
            var itemId = inventory.Slots[slot];

            if (string.IsNullOrEmpty(itemId))
                continue;

            if (!_items.TryGetValue(itemId, out var item))
                continue;

            if (!_definitions.TryGetValue(item.DefinitionId, out var definition))
                continue;

            DropItemFromSlot(peerId, inventory, slot, item, definition);
            changed = true;
        }

        // Equipped is set to -1 after the loop, whatever each drop set it to along the way.
        inventory.EquippedSlot = -1;

        if (changed)
            BroadcastState();
    }

    /// <summary>
    /// Clears every inventory and puts every item back at its home pose, unowned, inactive and
    /// still. It then moves each node that exists, clears all settle timers, and sends a single
    /// broadcast.
    /// </summary>
    public void ServerResetWorldItems()
    {
        if (!_isServer)
            return;

        _inventories.Clear();

        foreach (var item in _items.Values)
        {
            item.OwnerPeerId = -1;
            item.SlotIndex = -1;
            item.IsInWorld = true;
            item.IsSimulating = false;
            item.IsActive = false;
            item.VelocityX = item.VelocityY = item.VelocityZ = 0f;
            item.AngularVelocityX = item.AngularVelocityY = item.AngularVelocityZ = 0f;

            // An item without a recorded home keeps its last recorded pose.
            var position = _homePositions.TryGetValue(item.WorldObjectId, out var home)
                ? home
                : new Vector3(item.X, item.Y, item.Z);

            var rotation = _homeRotations.TryGetValue(item.WorldObjectId, out var homeRotation)
                ? homeRotation
                : new Vector3(item.RotationX, item.RotationY, item.RotationZ);

            item.X = position.X;
            item.Y = position.Y;
            item.Z = position.Z;
            item.RotationX = rotation.X;
            item.RotationY = rotation.Y;
            item.RotationZ = rotation.Z;

            if (!_worldNodes.TryGetValue(item.WorldObjectId, out var worldNode))
                continue;

            worldNode.SetWorldActive(true, false);
            worldNode.GlobalPosition = position;
            worldNode.GlobalRotation = rotation;
            worldNode.LinearVelocity = Vector3.Zero;
            worldNode.AngularVelocity = Vector3.Zero;
        }

        _settleStartedAtMs.Clear();

        BroadcastState();
    }

    /// <summary>
    /// The prepare-phase reset is exactly the world item reset.
    /// </summary>
    public void ServerResetForPrepare()
    {
        ServerResetWorldItems();
    }

    /// <summary>
    /// Spawns a catalog item into the world under <paramref name="parent"/> at the given pose, as
    /// loot does at round start. The instance id is also the item's world object id, and the pose
    /// becomes its home. Returns that id, or an empty string when nothing was spawned.
    /// </summary>
    public string ServerSpawnRuntimeItem(ItemCatalogEntry entry, string instanceId, Node parent,
        Vector3 position, Vector3 rotation)
    {
        if (!_isServer)
            return string.Empty;

        // A duplicate instance id is refused so that an existing entry and its node are never
        // replaced.
        if (_items.ContainsKey(instanceId))
        {
            Log.Warn("Inventory", $"Runtime item '{instanceId}' already exists");
            return string.Empty;
        }

        var worldNode = InstantiateWorldItem(entry.WorldScene, instanceId, entry.Definition, parent);

        if (worldNode == null)
            return string.Empty;

        // InstantiateWorldItem returns null when the node has no definition, so Definition is set
        // here. An explicit catalog definition takes priority over the scene's own.
        var definition = worldNode.Definition!;
        var itemId = definition.EffectiveItemId;
        // The pose is applied after the node has joined the tree, because InstantiateWorldItem
        // adds it before returning.
        worldNode.GlobalPosition = position;
        worldNode.GlobalRotation = rotation;
        Match.WorldObjects.ServerRegisterRuntimeObject(worldNode);

        _definitions[itemId] = definition;
        _worldNodes[instanceId] = worldNode;
        _homePositions[instanceId] = position;
        _homeRotations[instanceId] = rotation;
        _items[instanceId] = new InventoryItemEntry
        {
            InstanceId = instanceId,
            DefinitionId = itemId,
            WorldObjectId = instanceId,
            OwnerPeerId = -1,
            SlotIndex = -1,
            IsInWorld = true,
            IsSimulating = false,
            X = position.X,
            Y = position.Y,
            Z = position.Z,
            RotationX = rotation.X,
            RotationY = rotation.Y,
            RotationZ = rotation.Z,
            // Clients instantiate the item from this scene when it first reaches them.
            WorldScenePath = entry.WorldScene.ResourcePath,
        };

        Log.Info("Inventory", $"Spawned runtime item '{instanceId}' ({itemId})");
        BroadcastState();
        return instanceId;
    }

    /// <summary>
    /// Runs only on the server. For each in-world simulating item with a live node, it copies the
    /// node's pose and velocities into the entry, then runs the settle timer. An item is frozen
    /// once it has stayed slow for SettleDelayMs.
    /// </summary>
    public override void _PhysicsProcess(double delta)
    {
        if (!_isServer || _items.Count == 0)
            return;

        var now = Time.GetTicksMsec();
        var changed = false;
        var anyActive = false;

        foreach (var item in _items.Values)
        {
            if (!item.IsInWorld || !item.IsSimulating)
                continue;

            // A freed or missing node is skipped. Its entry stays marked as simulating but does
            // not count as active for broadcasts.
            if (!_worldNodes.TryGetValue(item.WorldObjectId, out var worldNode)
                || !GodotObject.IsInstanceValid(worldNode))
            {
                continue;
            }

            anyActive = true;
            UpdateItemFromNode(item, worldNode);

            var settled = worldNode.LinearVelocity.Length() <= LinearSettleSpeed
                          && worldNode.AngularVelocity.Length() <= AngularSettleSpeed;

            if (!settled)
            {
                _settleStartedAtMs.Remove(item.InstanceId);
                continue;
            }

            // The first slow tick only starts the timer, so an item can never freeze on the same
            // tick it slows down.
            if (!_settleStartedAtMs.TryGetValue(item.InstanceId, out var startedAt))
            {
                _settleStartedAtMs[item.InstanceId] = now;
                continue;
            }

            // Tick times are monotonic and startedAt was recorded earlier, so this unsigned
            // subtraction cannot wrap.
            if (now - startedAt < SettleDelayMs)
                continue;

            item.IsSimulating = false;
            item.VelocityX = item.VelocityY = item.VelocityZ = 0f;
            item.AngularVelocityX = item.AngularVelocityY = item.AngularVelocityZ = 0f;
            // The node is read again after freezing so the broadcast entry carries the final
            // frozen pose.
            worldNode.FreezeAsSettled();
            UpdateItemFromNode(item, worldNode);
            _settleStartedAtMs.Remove(item.InstanceId);
            changed = true;
        }

        // A freeze is broadcast at once and pushes the next moving broadcast 250 ms later. While
        // items are still moving, state goes out at most every 250 ms. For example, after a
        // broadcast at 1000 ms, moving items are next sent at or after 1250 ms.
        if (changed)
        {
            BroadcastState();
            _nextMovingBroadcastAtMs = now + MovingBroadcastIntervalMs;
        }
        else if (anyActive && now >= _nextMovingBroadcastAtMs)
        {
            BroadcastState();
            _nextMovingBroadcastAtMs = now + MovingBroadcastIntervalMs;
        }
    }

    /// <summary>
    /// Writes the same packet a broadcast sends, including live node poses for items in the world.
    /// </summary>
    public byte[] WriteSnapshot()
        => MessagePackSerializer.Serialize(BuildStatePacket(), MsgPackOpts);

    /// <summary>
    /// Goes through ApplyState, so items that are in the world locally but held in the snapshot
    /// raise pickup events.
    /// </summary>
    public void ReadSnapshot(byte[] data)
    {
        var packet = MessagePackSerializer.Deserialize<InventoryStatePacket>(data, MsgPackOpts);
        ApplyState(packet);
    }

    /// <summary>
    /// Ignores slots out of range, empty slots, and a request for the slot already equipped, so a
    /// no-op request causes no broadcast.
    /// </summary>
    private void HandleEquipRequest(int peerId, InventoryEquipRequestPacket request)
    {
        if (!_isServer)
            return;

        if (!CanPeerUseInventory(peerId, "equip"))
            return;

        var inventory = GetInventory(peerId);

        if (request.SlotIndex < 0 || request.SlotIndex >= SlotCount)
            return;

        if (string.IsNullOrEmpty(inventory.Slots[request.SlotIndex]))
            return;

        if (inventory.EquippedSlot == request.SlotIndex)
            return;

        inventory.EquippedSlot = request.SlotIndex;
        BroadcastState();
    }

    /// <summary>
    /// A client drop request carries no capability requirement.
    /// </summary>
    private void HandleDropRequest(int peerId, InventoryDropRequestPacket _)
    {
        ServerDropEquippedItem(peerId);
    }

    /// <summary>
    /// Runs the equipped item's behavior with this system, the peer and the stored entry. State is
    /// broadcast only when ServerUse returns true, so a behavior that changes state must report it.
    /// </summary>
    private void HandleUseRequest(int peerId, InventoryUseRequestPacket _)
    {
        if (!_isServer)
            return;

        if (!CanPeerUseInventory(peerId, "use item"))
            return;

        var item = GetEquippedItem(peerId);
        if (item == null)
            return;

        if (!_definitions.TryGetValue(item.DefinitionId, out var definition))
            return;

        var behavior = definition.Behavior;
        if (behavior == null || !behavior.CanUse)
            return;

        if (behavior.ServerUse(this, peerId, item))
            BroadcastState();
    }

    /// <summary>
    /// Pickup detection must run before _items is replaced, because it compares against the
    /// previous state. For example, item "x" that was in the world and now shows owner 3 and not in
    /// the world yields a pickup event for peer 3 and "x". Items not known before yield no event.
    /// </summary>
    private void ApplyState(InventoryStatePacket packet)
    {
        // Items that lay in the world before this update and are held after it were picked up.
        var pickups = new List<InventoryPickupEvent>();

        foreach (var item in packet.Items)
        {
            if (!item.IsInWorld && item.OwnerPeerId >= 0
                && _items.TryGetValue(item.InstanceId, out var previous) && previous.IsInWorld)
            {
                pickups.Add(new InventoryPickupEvent(item.OwnerPeerId, item.InstanceId));
            }
        }

        // Inventories and items are stored as copies, so the packet's objects are never shared
        // with local state.
        _inventories.Clear();

        foreach (var inventory in packet.Inventories)
        {
            var copy = CopyInventory(inventory);
            NormalizeSlots(copy);
            _inventories[copy.PeerId] = copy;
        }

        _items.Clear();

        foreach (var item in packet.Items)
            _items[item.InstanceId] = CopyItem(item);

        ApplyWorldItemStates();
        Changed?.Invoke();

        // Pickup events fire last, after nodes are updated and Changed has run, so listeners see
        // the new state.
        foreach (var pickup in pickups)
            WorldItemPickedUp?.Invoke(pickup);
    }

    /// <summary>
    /// Pushes each entry onto its node. On clients, a runtime item without a node is created from
    /// its scene path first. Entries whose node cannot be found or created, or whose definition is
    /// unknown, are skipped.
    /// </summary>
    private void ApplyWorldItemStates()
    {
        foreach (var item in _items.Values)
        {
            // Items spawned at runtime have no scene node on a client until their first update.
            if (!_worldNodes.TryGetValue(item.WorldObjectId, out var worldNode)
                && !TrySpawnClientRuntimeNode(item, out worldNode))
            {
                continue;
            }

            if (!_definitions.TryGetValue(item.DefinitionId, out var definition))
                continue;

            worldNode.ApplyState(definition, item);
        }
    }

    /// <summary>
    /// Sends the full state to every peer, then raises Changed locally.
    /// </summary>
    private void BroadcastState()
    {
        Services.Transport.BroadcastPacket(BuildStatePacket());
        Changed?.Invoke();
    }

    /// <summary>
    /// Each item is copied before its pose is refreshed from the node, so building a packet never
    /// changes stored entries. Only in-world items with a node are refreshed; held items keep their
    /// last recorded values.
    /// </summary>
    private InventoryStatePacket BuildStatePacket()
    {
        var items = new List<InventoryItemEntry>(_items.Count);

        foreach (var item in _items.Values)
        {
            var copy = CopyItem(item);

            if (copy.IsInWorld && _worldNodes.TryGetValue(copy.WorldObjectId, out var worldNode))
                UpdateItemFromNode(copy, worldNode);

            items.Add(copy);
        }

        return new InventoryStatePacket
        {
            Inventories = _inventories.Values.Select(CopyInventory).ToArray(),
            Items = items.ToArray(),
        };
    }

    /// <summary>
    /// Checks, in order, that the peer is in the roster, that the phase and scene allow inventory
    /// use, and that the player is alive. The first failure is logged with the action name and
    /// rejects the request.
    /// </summary>
    private bool CanPeerUseInventory(int peerId, string action)
    {
        var match = Match;
        var player = match.Players.Find(peerId);

        if (player == null)
        {
            Log.Warn("Inventory", $"Peer {peerId} {action} rejected: not in roster");
            return false;
        }

        if (!CanUseInventoryInCurrentScene(match))
        {
            Log.Warn("Inventory", $"Peer {peerId} {action} rejected: phase={match.PhaseMachine.Current.Id}");
            return false;
        }

        if (!player.IsAlive)
        {
            Log.Warn("Inventory", $"Peer {peerId} {action} rejected: dead");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Inventory actions are allowed in the Action phase, or in the Prepare phase only while the
    /// lobby scene is loaded.
    /// </summary>
    private static bool CanUseInventoryInCurrentScene(Match match)
    {
        var phase = match.PhaseMachine.Current.Id;

        if (phase == MatchPhase.Action)
            return true;

        return phase == MatchPhase.Prepare && match.SceneDirector.CurrentSceneId == MatchSceneId.Lobby;
    }

    /// <summary>
    /// The placement is computed before the entry is overwritten, because its fallbacks read the
    /// entry's current pose. Equipped then moves to the first occupied slot. For example, [a, b,
    /// "", ""] with slot 0 equipped becomes ["", b, "", ""] with slot 1 equipped, and an emptied
    /// inventory gets -1.
    /// </summary>
    private void DropItemFromSlot(int peerId, PlayerInventoryEntry inventory, int slot,
        InventoryItemEntry item, ItemDefinition definition)
    {
        var (position, rotation, velocity, angularVelocity, simulate) =
            BuildDropPlacement(peerId, definition, item);

        inventory.Slots[slot] = string.Empty;
        inventory.EquippedSlot = FirstOccupiedSlot(inventory);
        item.OwnerPeerId = -1;
        item.SlotIndex = -1;
        item.IsInWorld = true;
        item.IsSimulating = simulate;
        item.X = position.X;
        item.Y = position.Y;
        item.Z = position.Z;
        item.RotationX = rotation.X;
        item.RotationY = rotation.Y;
        item.RotationZ = rotation.Z;
        item.VelocityX = velocity.X;
        item.VelocityY = velocity.Y;
        item.VelocityZ = velocity.Z;
        item.AngularVelocityX = angularVelocity.X;
        item.AngularVelocityY = angularVelocity.Y;
        item.AngularVelocityZ = angularVelocity.Z;
        _settleStartedAtMs.Remove(item.InstanceId);

        // Without a world node only the entry changes, and the next broadcast carries the new pose
        // to clients.
        if (!_worldNodes.TryGetValue(item.WorldObjectId, out var worldNode))
            return;

        if (simulate)
        {
            worldNode.DropFromServer(position, rotation, velocity, angularVelocity);
            return;
        }

        worldNode.PlaceFromServer(position, rotation);
    }

    /// <summary>
    /// ReturnHome gives the item's home pose at rest. AtPlayerFeet gives the player's position
    /// raised by DropHalfHeight with the player's yaw, falling back to home when no player
    /// transform exists. Any other policy throws the item with physics.
    /// </summary>
    private (Vector3 Position, Vector3 Rotation, Vector3 Velocity, Vector3 AngularVelocity, bool Simulate)
        BuildDropPlacement(int peerId, ItemDefinition definition, InventoryItemEntry item)
    {
        switch (definition.DropPolicy)
        {
            case ItemDropPolicy.ReturnHome:
            {
                var (position, rotation) = BuildHomePose(item);
                return (position, rotation, Vector3.Zero, Vector3.Zero, false);
            }
            case ItemDropPolicy.AtPlayerFeet:
            {
                if (TryComputePlayerFeetPosition(peerId, definition, out var feet))
                {
                    var rot = BuildPlayerDropRotation(peerId, item);
                    return (feet, rot, Vector3.Zero, Vector3.Zero, false);
                }

                var (position, rotation) = BuildHomePose(item);
                return (position, rotation, Vector3.Zero, Vector3.Zero, false);
            }
            default:
            {
                var (position, rotation, velocity, angularVelocity) = BuildThrownDropPose(peerId, definition, item);
                return (position, rotation, velocity, angularVelocity, true);
            }
        }
    }

    /// <summary>
    /// Starts 0.15 below the view origin and at least 0.1 along the view direction, with pitch and
    /// yaw from the latest transform. For example, origin (0, 1.6, 0), forward (0, 0, -1) and
    /// distance 0.5 give (0, 1.45, -0.5). Negative impulses count as zero, and a fixed spin is
    /// added.
    /// </summary>
    private (Vector3 Position, Vector3 Rotation, Vector3 Velocity, Vector3 AngularVelocity)
        BuildThrownDropPose(int peerId, ItemDefinition definition, InventoryItemEntry item)
    {
        var match = Match;

        if (match.Transforms.TryGetServerViewRay(peerId, out var origin, out var forward))
        {
            var position = origin + Vector3.Down * 0.15f + forward * System.MathF.Max(0.1f, definition.DropSpawnDistance);
            var rotation = match.Transforms.TryGetServerLatest(peerId, out _, out var yaw, out var pitch, out _)
                ? new Vector3(pitch, yaw, 0f)
                : Vector3.Zero;
            var velocity = forward * System.MathF.Max(0f, definition.DropForwardImpulse)
                           + Vector3.Up * System.MathF.Max(0f, definition.DropUpImpulse);
            var angularVelocity = new Vector3(0.7f, 1.1f, 0.35f);
            return (position, rotation, velocity, angularVelocity);
        }

        // Without a view ray the item stays at its node's current pose with no velocity, though
        // the caller still marks it as simulating.
        var fallbackPos = _worldNodes.TryGetValue(item.WorldObjectId, out var positionNode)
            ? positionNode.GlobalPosition
            : new Vector3(item.X, item.Y, item.Z);
        var fallbackRot = _worldNodes.TryGetValue(item.WorldObjectId, out var rotationNode)
            ? rotationNode.GlobalRotation
            : new Vector3(item.RotationX, item.RotationY, item.RotationZ);
        return (fallbackPos, fallbackRot, Vector3.Zero, Vector3.Zero);
    }

    /// <summary>
    /// Places the item DropHalfHeight above the player's latest position, with negative heights
    /// treated as zero. For example, a player at y = 0 with half height 0.2 gives y = 0.2.
    /// </summary>
    private bool TryComputePlayerFeetPosition(int peerId, ItemDefinition definition, out Vector3 feet)
    {
        if (!Match.Transforms.TryGetServerLatest(peerId, out var playerPosition))
        {
            feet = Vector3.Zero;
            return false;
        }

        feet = new Vector3(playerPosition.X, playerPosition.Y + System.MathF.Max(0f, definition.DropHalfHeight), playerPosition.Z);
        return true;
    }

    /// <summary>
    /// Keeps only the player's yaw, with pitch and roll at zero. Without a transform it keeps the
    /// node's rotation, or else the entry's.
    /// </summary>
    private Vector3 BuildPlayerDropRotation(int peerId, InventoryItemEntry item)
    {
        if (Match.Transforms.TryGetServerLatest(peerId, out _, out var yaw, out _, out _))
            return new Vector3(0f, yaw, 0f);

        return _worldNodes.TryGetValue(item.WorldObjectId, out var node)
            ? node.GlobalRotation
            : new Vector3(item.RotationX, item.RotationY, item.RotationZ);
    }

    /// <summary>
    /// Each component prefers the recorded home, then the live node, then the entry's last values.
    /// </summary>
    private (Vector3 Position, Vector3 Rotation) BuildHomePose(InventoryItemEntry item)
    {
        var position = _homePositions.TryGetValue(item.WorldObjectId, out var pos)
            ? pos
            : _worldNodes.TryGetValue(item.WorldObjectId, out var positionNode)
                ? positionNode.GlobalPosition
                : new Vector3(item.X, item.Y, item.Z);
        var rotation = _homeRotations.TryGetValue(item.WorldObjectId, out var rot)
            ? rot
            : _worldNodes.TryGetValue(item.WorldObjectId, out var rotationNode)
                ? rotationNode.GlobalRotation
                : new Vector3(item.RotationX, item.RotationY, item.RotationZ);
        return (position, rotation);
    }

    /// <summary>
    /// The client's copy of an item the server spawned at runtime, placed under the active world.
    /// </summary>
    private bool TrySpawnClientRuntimeNode(InventoryItemEntry item, out ItemWorldObject worldNode)
    {
        // The out value is meaningful only when true is returned.
        worldNode = null!;

        // Only items that carry a scene path can be created here, and only once the match has an
        // active world to parent them.
        if (string.IsNullOrEmpty(item.WorldScenePath) || Match.World is not { } world)
            return false;

        // The definition may be missing, in which case the scene's own definition is kept.
        _definitions.TryGetValue(item.DefinitionId, out var definition);
        var node = InstantiateWorldItem(GD.Load<PackedScene>(item.WorldScenePath), item.WorldObjectId, definition, world);

        if (node == null)
            return false;

        // A definition the catalog does not list comes from the item's own scene.
        _definitions.TryAdd(item.DefinitionId, node.Definition!);
        _worldNodes[item.WorldObjectId] = node;
        worldNode = node;
        return true;
    }

    /// <summary>
    /// Makes an item's world scene with the given object id and, when given, definition, and adds
    /// it under the parent. Scenes whose root is no item, or items with no definition, are freed.
    /// </summary>
    private static ItemWorldObject? InstantiateWorldItem(PackedScene? scene, string objectId,
        ItemDefinition? definition, Node parent)
    {
        var instance = scene?.Instantiate();

        if (instance is not ItemWorldObject node)
        {
            Log.Warn("Inventory", $"Item scene '{scene?.ResourcePath}' for '{objectId}' has no item root");
            instance?.Free();
            return null;
        }

        // The object id and definition are set before the node joins the tree.
        node.ObjectId = objectId;
        node.Definition = definition ?? node.Definition;

        if (node.Definition == null)
        {
            Log.Warn("Inventory", $"Item scene '{scene!.ResourcePath}' for '{objectId}' has no definition");
            node.Free();
            return null;
        }

        // The node is added only after both checks pass, so freed instances never enter the tree.
        parent.AddChild(node);
        return node;
    }

    private static bool ItemCapabilityMatches(ItemDefinition definition, string? requiredCapability)
        => definition.HasCapability(requiredCapability);

    /// <summary>
    /// Drops the peer's items, then forgets its inventory. This can broadcast twice: once for the
    /// drops and once for the removal.
    /// </summary>
    private void OnPeerDisconnected(int peerId)
    {
        ServerDropAllItems(peerId);

        if (_inventories.Remove(peerId))
            BroadcastState();
    }

    /// <summary>
    /// Only a death drops items; becoming alive again changes nothing.
    /// </summary>
    private void OnServerAliveChanged(int peerId, bool isAlive)
    {
        if (isAlive)
            return;

        ServerDropAllItems(peerId);
    }

    /// <summary>
    /// Normalizing first keeps the index loop within the slot array. It returns -1 when all four
    /// slots are taken.
    /// </summary>
    private static int FirstFreeSlot(PlayerInventoryEntry inventory)
    {
        NormalizeSlots(inventory);

        for (var i = 0; i < SlotCount; i++)
        {
            if (string.IsNullOrEmpty(inventory.Slots[i]))
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Returns the lowest occupied slot, or -1 when every slot is empty.
    /// </summary>
    private static int FirstOccupiedSlot(PlayerInventoryEntry inventory)
    {
        NormalizeSlots(inventory);

        for (var i = 0; i < SlotCount; i++)
        {
            if (!string.IsNullOrEmpty(inventory.Slots[i]))
                return i;
        }

        return -1;
    }

    /// <summary>
    /// An array that already has four slots is left as it is, nulls included. Any other length is
    /// copied into four slots, with nulls turned into empty strings. For example, six slots keep
    /// the first four, and two slots give [s0, s1, null, null]. An EquippedSlot of 4 or more is
    /// reset to -1.
    /// </summary>
    private static void NormalizeSlots(PlayerInventoryEntry inventory)
    {
        if (inventory.Slots.Length == SlotCount)
            return;

        var slots = new string[SlotCount];

        for (var i = 0; i < System.Math.Min(SlotCount, inventory.Slots.Length); i++)
            slots[i] = inventory.Slots[i] ?? string.Empty;

        inventory.Slots = slots;

        if (inventory.EquippedSlot >= SlotCount)
            inventory.EquippedSlot = -1;
    }

    /// <summary>
    /// A field-by-field copy, so packets and stored entries never share an object.
    /// </summary>
    private static InventoryItemEntry CopyItem(InventoryItemEntry item)
    {
        return new InventoryItemEntry
        {
            InstanceId = item.InstanceId,
            DefinitionId = item.DefinitionId,
            WorldObjectId = item.WorldObjectId,
            OwnerPeerId = item.OwnerPeerId,
            SlotIndex = item.SlotIndex,
            IsInWorld = item.IsInWorld,
            IsActive = item.IsActive,
            X = item.X,
            Y = item.Y,
            Z = item.Z,
            VelocityX = item.VelocityX,
            VelocityY = item.VelocityY,
            VelocityZ = item.VelocityZ,
            RotationX = item.RotationX,
            RotationY = item.RotationY,
            RotationZ = item.RotationZ,
            AngularVelocityX = item.AngularVelocityX,
            AngularVelocityY = item.AngularVelocityY,
            AngularVelocityZ = item.AngularVelocityZ,
            IsSimulating = item.IsSimulating,
            WorldScenePath = item.WorldScenePath,
        };
    }

    /// <summary>
    /// Overwrites the entry's position, rotation and both velocities with the node's current global
    /// values.
    /// </summary>
    private static void UpdateItemFromNode(InventoryItemEntry item, ItemWorldObject node)
    {
        item.X = node.GlobalPosition.X;
        item.Y = node.GlobalPosition.Y;
        item.Z = node.GlobalPosition.Z;
        item.RotationX = node.GlobalRotation.X;
        item.RotationY = node.GlobalRotation.Y;
        item.RotationZ = node.GlobalRotation.Z;
        item.VelocityX = node.LinearVelocity.X;
        item.VelocityY = node.LinearVelocity.Y;
        item.VelocityZ = node.LinearVelocity.Z;
        item.AngularVelocityX = node.AngularVelocity.X;
        item.AngularVelocityY = node.AngularVelocity.Y;
        item.AngularVelocityZ = node.AngularVelocity.Z;
    }

    /// <summary>
    /// Empties every table and resets the moving-broadcast timer, so the first moving broadcast
    /// after a reload is not delayed.
    /// </summary>
    private void ClearSceneState()
    {
        _definitions.Clear();
        _worldNodes.Clear();
        _homePositions.Clear();
        _homeRotations.Clear();
        _settleStartedAtMs.Clear();
        _items.Clear();
        _inventories.Clear();
        _nextMovingBroadcastAtMs = 0;
        // Catalog definitions outlive scenes, so items spawned at runtime resolve on every peer.
        _catalog.SeedInto(_definitions);
    }

    /// <summary>
    /// Turns null slots into empty strings and keeps the array length unchanged, leaving resizing
    /// to NormalizeSlots.
    /// </summary>
    private static PlayerInventoryEntry CopyInventory(PlayerInventoryEntry inventory)
    {
        return new PlayerInventoryEntry
        {
            PeerId = inventory.PeerId,
            Slots = inventory.Slots.Select(s => s ?? string.Empty).ToArray(),
            EquippedSlot = inventory.EquippedSlot,
        };
    }

    /// <summary>
    /// Yields root first, then each child's subtree in child order (depth-first pre-order). The
    /// recursion is as deep as the tree.
    /// </summary>
    private static IEnumerable<Node> WalkTree(Node root)
    {
        yield return root;

        foreach (var child in root.GetChildren())
        {
            foreach (var node in WalkTree(child))
                yield return node;
        }
    }
}
