/*
 * Integration tests for items, inventory and loot. Each test starts a MatchRig on the item level,
 * then either drives the server's InventorySystem directly or sends packets and input from a
 * client. It then steps the tree until the replicated state arrives and checks both the server's
 * and the clients' views. The helpers find pawns and world items by walking each peer's own scene
 * tree. Loot ids have the form "loot:{location}:{index}:{item}", so tests pick shelf or other loot
 * by prefix. The last theory calls LootRoller alone, with no rig.
 */
using ButlersMansion.Game.Items;
using ButlersMansion.Game.Pawn;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Game.World.Loot;
using ButlersMansion.Match.Items;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Scenes;
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Tests;

/// <summary>
/// Items, inventory and loot on a small level (Data/Items/item_level.tscn): the first spawn at
/// (3, 0, 0) looks along -X at flashlight_1 (thrown when dropped) with the loot shelf behind it;
/// basket_1 (dropped at the feet), vase_1 (returns home), a loot desk and seven loot crates elsewhere.
/// </summary>
public class ItemTests {
	private const string LevelPath = "res://tests/ButlersMansion.Tests/Data/Items/item_level.tscn";
	/// <summary>
	/// Positions the items should reach when sent home, checked with Near's 1 cm tolerance after a
	/// vase drop and after the Prepare reset.
	/// </summary>
	private static readonly Vector3 FlashlightHome = new(1.8f, 1.8f, 0), BasketHome = new(-3, 0.15f, -3), VaseHome = new(3, 0.2f, -3);

	/// <summary>The level as the mansion, the round started (RoleReveal, then Action) without the
	/// lobby countdown, and each pawn at its spawn point on its client and on the server.</summary>
	/// <remarks>The level's spawn points repeat the lobby's: a lobby-era transform still in flight
	/// when the mansion loads is sometimes taken as the pawn's first mansion pose (a race of the
	/// transform replication, not of items), and this way it is the same pose.</remarks>
	private static MatchRig StartOnItemLevel(params string[] names) {
		// Start already waits until every roster is full, so each client has its Match before the
		// world override is set on it.
		var rig = MatchRig.Start(names);
		var server = rig.Server.Match;
		var level = GD.Load<PackedScene>(LevelPath);
		// Each peer loads the mansion into its own world, so the override is set on the server and
		// on every client before the switch.
		server.WorldSceneOverride = level;
		foreach (var client in rig.Clients) client.Match.WorldSceneOverride = level;
		// The assert fails the test if the switch is refused; the callback passed along moves the
		// server's phase machine into RoleReveal.
		Assert.True(server.SceneDirector.ServerSwitchScene(MatchSceneId.Mansion, () => server.PhaseMachine.TransitionTo(MatchPhase.RoleReveal)));
		rig.Until(() => rig.Clients.All(c => c.Match.PhaseMachine.Current?.Id == MatchPhase.RoleReveal));
		// Action is entered directly on the server, with no leader advance request as in
		// StartRound.
		server.PhaseMachine.TransitionTo(MatchPhase.Action);
		// Client i is matched with the i-th child of SpawnPoints, so join order decides each
		// pawn's expected spawn.
		var spawns = server.World!.GetNode("SpawnPoints").GetChildren().Cast<Node3D>().ToArray();
		// Both the client's own pawn and the server's latest replicated transform must be within 1
		// cm of the spawn. While the pawn is missing, the lifted comparison with null is false, so
		// the loop keeps stepping.
		rig.Until(() => rig.Clients.Select((c, i) => (Client: c, Spawn: spawns[i].GlobalPosition)).All(p =>
			p.Client.Match.PhaseMachine.Current?.Id == MatchPhase.Action && Pawn(p.Client)?.GlobalPosition.DistanceTo(p.Spawn) < 0.01f
			&& server.Transforms.TryGetServerLatest(p.Client.PeerId, out var at) && at.DistanceTo(p.Spawn) < 0.01f));
		return rig;
	}

	/// <summary>
	/// Null until the world is loaded and the pawn owned by this client's peer id has been spawned
	/// under PawnRoot.
	/// </summary>
	private static PlayerPawn? Pawn(MatchRig.Peer client) =>
		client.Match.World?.GetNodeOrNull("PawnRoot")?.GetChildren().OfType<PlayerPawn>().FirstOrDefault(p => p.OwnerPeerId == client.PeerId);

	/// <summary>
	/// Depth-first: each child is yielded before its own descendants, and the root itself is never
	/// included.
	/// </summary>
	private static IEnumerable<Node> Descendants(Node root) =>
		root.GetChildren().SelectMany(child => Descendants(child).Prepend(child));

	private static IEnumerable<ItemWorldObject> WorldItems(MatchRig.Peer peer) => Descendants(peer.Match.World!).OfType<ItemWorldObject>();

	/// <summary>
	/// Single throws if the id is absent or appears twice in the tree.
	/// </summary>
	private static ItemWorldObject WorldItem(MatchRig.Peer peer, string id) => WorldItems(peer).Single(i => i.EffectiveObjectId == id);
	private static PlayerInventoryEntry Hand(MatchRig.Peer client) => client.Match.Inventory.GetInventory(client.PeerId);
	/// <summary>
	/// Throws with the id rather than returning null, so a missing entry names itself in the
	/// failure.
	/// </summary>
	private static InventoryItemEntry Item(MatchRig.Peer peer, string id) => peer.Match.Inventory.TryGetItem(id, out var item) ? item! : throw new KeyNotFoundException(id);
	/// <summary>
	/// Compares the Euclidean distance, 1 cm by default, and prints both vectors on failure.
	/// </summary>
	private static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f) =>
		Assert.True((expected - actual).Length() < tolerance, $"expected {expected}, got {actual}");

	/// <summary>
	/// Picks up on the server directly, skipping the interaction packets. It then waits until this
	/// client's replicated slots hold every id; slots fill in the order of ids.
	/// </summary>
	private static void PickUp(MatchRig rig, MatchRig.Peer client, params string[] ids) {
		foreach (var id in ids) Assert.True(rig.Server.Match.Inventory.ServerTryPickupWorldItem(client.PeerId, id));
		rig.Until(() => ids.All(id => Hand(client).Slots.Contains(id)));
	}

	[Fact]
	public void Tapping_an_item_puts_it_in_the_first_free_slot_equipped_only_when_the_hand_is_empty() {
		using var rig = StartOnItemLevel("Alice");
		var alice = rig.Clients[0];
		// Recording starts before the tap so the state packet caused by the pickup is captured.
		var states = alice.Record<InventoryStatePacket>();
		var pickups = new List<InventoryPickupEvent>();
		alice.Match.Inventory.WorldItemPickedUp += pickups.Add;

		alice.Send(new InteractBeginPacket { ObjectId = "flashlight_1", Kind = (byte)InteractionKind.Tap });
		rig.Until(() => Hand(alice).Slots[0] == "flashlight_1");

		Assert.Equal(0, Hand(alice).EquippedSlot);
		// The world object is hidden, not freed, while the item sits in a slot.
		Assert.False(WorldItem(alice, "flashlight_1").Visible);
		Assert.Contains(states, s => s.Items.Any(i => i.InstanceId == "flashlight_1" && i.OwnerPeerId == alice.PeerId && !i.IsInWorld));
		Assert.Equal(new InventoryPickupEvent(alice.PeerId, "flashlight_1"), Assert.Single(pickups));

		PickUp(rig, alice, "vase_1");
		// Empty slots may be null or empty, so both are normalised to "" before comparing.
		Assert.Equal(new[] { "flashlight_1", "vase_1", "", "" }, Hand(alice).Slots.Select(s => s ?? ""));
		Assert.Equal(0, Hand(alice).EquippedSlot);
	}

	[Fact]
	public void Pickup_is_refused_for_a_taken_item_a_full_inventory_a_dead_player_and_outside_the_action_phase() {
		using var rig = StartOnItemLevel("Alice", "Bob");
		var (alice, bob) = (rig.Clients[0].PeerId, rig.Clients[1].PeerId);
		var server = rig.Server.Match;
		var inventory = server.Inventory;
		// Sorted so loot[0], loot[1] and loot[2] are the same items on every run.
		var loot = WorldItems(rig.Server).Select(i => i.EffectiveObjectId).Where(id => id.StartsWith("loot:")).Order().ToArray();

		Assert.True(inventory.ServerTryPickupWorldItem(alice, "flashlight_1"));
		Assert.False(inventory.ServerTryPickupWorldItem(bob, "flashlight_1"));
		foreach (var id in new[] { "basket_1", "vase_1", loot[0] }) Assert.True(inventory.ServerTryPickupWorldItem(alice, id));
		Assert.False(inventory.ServerTryPickupWorldItem(alice, loot[1]));

		// The same pickup is refused while Bob is dead and accepted once he is alive again.
		server.Players.ServerSetAlive(bob, false);
		Assert.False(inventory.ServerTryPickupWorldItem(bob, loot[1]));
		server.Players.ServerSetAlive(bob, true);
		Assert.True(inventory.ServerTryPickupWorldItem(bob, loot[1]));

		// In Result the pickup is refused and the item stays in the world, while Alice's four
		// slots keep their pickup order.
		server.PhaseMachine.TransitionTo(MatchPhase.Result);
		Assert.False(inventory.ServerTryPickupWorldItem(bob, loot[2]));
		Assert.True(Item(rig.Server, loot[2]).IsInWorld);
		Assert.Equal(new[] { "flashlight_1", "basket_1", "vase_1", loot[0] }, inventory.GetInventory(alice).Slots);
	}

	[Fact]
	public void Equipping_a_slot_moves_the_hand_and_its_capabilities_into_the_interaction_context() {
		using var rig = StartOnItemLevel("Alice");
		var alice = rig.Clients[0];
		var server = rig.Server.Match;
		PickUp(rig, alice, "flashlight_1", "basket_1");
		// Only the equipped item's capabilities count: the flashlight was equipped by the first
		// pickup into an empty hand.
		Assert.Equal(new[] { "flashlight" }, server.Inventory.GetEquippedCapabilities(alice.PeerId));
		var states = alice.Record<InventoryStatePacket>();

		// Empty and out-of-range slots are ignored; the last request equips the basket.
		foreach (var slot in new[] { 3, -1, 7, 1 }) alice.Send(new InventoryEquipRequestPacket { SlotIndex = slot });
		// Slot 3 is empty (two items held), and -1 and 7 are outside the four slots, so only the
		// request for slot 1 changes anything.
		rig.Until(() => Hand(alice).EquippedSlot == 1);

		// Exactly one state packet arrives, so the three ignored requests send no state at all.
		Assert.Single(states);
		Assert.Equal(new[] { "basket" }, server.Inventory.GetEquippedCapabilities(alice.PeerId));
		// The server's interaction context reflects the new hand: basket in, flashlight out.
		var context = server.WorldObjects.BuildInteractionContext(alice.PeerId);
		Assert.True(context.HasCapability("basket"));
		Assert.False(context.HasCapability("flashlight"));
	}

	[Fact]
	public void Dropping_places_at_the_feet_or_home_by_policy_and_moves_the_hand_to_the_lowest_slot_left() {
		using var rig = StartOnItemLevel("Alice");
		var alice = rig.Clients[0];
		PickUp(rig, alice, "basket_1", "vase_1", "flashlight_1");
		// The server's latest transform for Alice is the feet position the basket is dropped at.
		Assert.True(rig.Server.Match.Transforms.TryGetServerLatest(alice.PeerId, out var feet));

		// A drop request with no fields drops the equipped slot 0 (the basket), and the hand moves
		// to slot 1.
		alice.Send(new InventoryDropRequestPacket());
		rig.Until(() => Item(alice, "basket_1").IsInWorld);
		// The basket lands 0.2 above the feet and is not simulated.
		Near(feet + new Vector3(0, 0.2f, 0), WorldItem(alice, "basket_1").GlobalPosition);
		Assert.True(WorldItem(alice, "basket_1").Visible);
		Assert.False(Item(alice, "basket_1").IsSimulating);
		Assert.Equal(1, Hand(alice).EquippedSlot);

		// Dropping the vase sends it to VaseHome, and the hand moves to slot 2. Slots are not
		// compacted, so the flashlight stays in slot 2.
		alice.Send(new InventoryDropRequestPacket());
		rig.Until(() => Item(alice, "vase_1").IsInWorld);
		Near(VaseHome, WorldItem(alice, "vase_1").GlobalPosition);
		Assert.False(Item(alice, "vase_1").IsSimulating);
		Assert.Equal(2, Hand(alice).EquippedSlot);
		Assert.Equal(new[] { "", "", "flashlight_1", "" }, Hand(alice).Slots.Select(s => s ?? ""));
	}

	[Fact]
	public void A_thrown_item_flies_along_the_view_ray_then_settles_and_freezes_on_every_peer() {
		using var rig = StartOnItemLevel("Alice");
		var alice = rig.Clients[0];
		// The shelf item, in the flight path, is taken along.
		PickUp(rig, alice, "flashlight_1", WorldItems(rig.Server).Single(i => i.EffectiveObjectId.StartsWith("loot:shelf:")).EffectiveObjectId);
		var states = alice.Record<InventoryStatePacket>();

		// The flashlight, equipped in slot 0, is thrown from the spawn at x = 3 looking along -X.
		alice.Send(new InventoryDropRequestPacket());
		rig.Until(() => states.Count > 0);
		var thrown = states[0].Items.Single(i => i.InstanceId == "flashlight_1");
		Assert.True(thrown.IsInWorld && thrown.IsSimulating);
		// The first state packet already shows the item simulating, moving along -X faster than 3
		// and past x = 2.5.
		Assert.True(thrown.VelocityX < -3f && thrown.X < 2.5f, $"thrown at x={thrown.X} with vx={thrown.VelocityX}");

		// The server stops simulating first, then the client follows.
		rig.Until(() => !Item(rig.Server, "flashlight_1").IsSimulating);
		rig.Until(() => !Item(alice, "flashlight_1").IsSimulating);
		var server = WorldItem(rig.Server, "flashlight_1");
		var client = WorldItem(alice, "flashlight_1");
		Assert.True(server.Freeze && client.Freeze);
		// Y under 0.2 means it came down to floor level, at x below 1.5.
		Assert.True(server.GlobalPosition.Y < 0.2f && server.GlobalPosition.X < 1.5f, $"settled at {server.GlobalPosition}");
		// The client's frozen pose matches the server's within 1 cm.
		Near(server.GlobalPosition, client.GlobalPosition);
	}

	private sealed partial class UseRecorder : ItemBehavior {
		public readonly List<(int Peer, string Item)> Uses = new();
		public override bool ServerUse(InventorySystem inventory, int peerId, InventoryItemEntry item) {
			Uses.Add((peerId, item.InstanceId));
			item.IsActive = !item.IsActive;
			return true;
		}
	}

	/// <summary>
	/// Only the server's vase definition gets the recorder, with CanUse set, which is where the use
	/// runs.
	/// </summary>
	private static UseRecorder GiveVaseAUse(MatchRig rig) {
		Assert.True(rig.Server.Match.Inventory.TryGetDefinition("vase", out var vase));
		var recorder = new UseRecorder { CanUse = true };
		vase!.Behavior = recorder;
		return recorder;
	}

	[Fact]
	public void Using_the_equipped_item_runs_its_behavior_on_the_server_and_sends_what_it_changed() {
		using var rig = StartOnItemLevel("Alice");
		var alice = rig.Clients[0];
		var use = GiveVaseAUse(rig);
		PickUp(rig, alice, "vase_1");

		alice.Send(new InventoryUseRequestPacket());
		// IsActive reaching the client shows the changed entry was sent back.
		rig.Until(() => Item(alice, "vase_1").IsActive);

		// Exactly one use, by Alice, of vase_1.
		Assert.Equal((alice.PeerId, "vase_1"), Assert.Single(use.Uses));
	}

	[Fact]
	public void Death_or_disconnect_drops_everything_into_the_world() {
		using var rig = StartOnItemLevel("Alice", "Bob");
		var (alice, bob) = (rig.Clients[0], rig.Clients[1]);
		PickUp(rig, alice, "flashlight_1", "basket_1");
		PickUp(rig, bob, "vase_1");

		// Death empties every slot and unequips (-1), and Bob sees both items back in the world
		// with no owner.
		rig.Server.Match.Players.ServerSetAlive(alice.PeerId, false);
		rig.Until(() => Hand(alice).Slots.All(string.IsNullOrEmpty));
		Assert.Equal(-1, Hand(alice).EquippedSlot);
		Assert.All(new[] { "flashlight_1", "basket_1" }, id => Assert.True(Item(bob, id).IsInWorld && Item(bob, id).OwnerPeerId < 0));

		// Bob leaving drops his vase, visible again on Alice's side, with no owner on the server.
		bob.Leave();
		rig.Until(() => Item(alice, "vase_1").IsInWorld);
		Assert.True(WorldItem(alice, "vase_1").Visible);
		Assert.True(Item(rig.Server, "vase_1").OwnerPeerId < 0);
	}

	[Fact]
	public void The_prepare_reset_sends_every_item_home_and_empties_the_inventories() {
		using var rig = StartOnItemLevel("Alice");
		var alice = rig.Clients[0];
		// One item is dropped into the world and one is kept in hand, so the reset covers both
		// cases.
		PickUp(rig, alice, "basket_1", "flashlight_1");
		alice.Send(new InventoryDropRequestPacket());
		rig.Until(() => Item(alice, "basket_1").IsInWorld);
		var states = alice.Record<InventoryStatePacket>();

		// Prepare returns every peer to the lobby scene.
		rig.Server.Match.PhaseMachine.TransitionTo(MatchPhase.Prepare);
		rig.Until(() => alice.Match.SceneDirector.CurrentSceneId == MatchSceneId.Lobby);

		// The last packet mentioning the basket is taken as the reset state.
		var reset = states.Last(s => s.Items.Any(i => i.InstanceId == "basket_1"));
		Assert.All(reset.Inventories, i => Assert.All(i.Slots, s => Assert.True(string.IsNullOrEmpty(s))));
		foreach (var (id, home) in new[] { ("basket_1", BasketHome), ("flashlight_1", FlashlightHome) }) {
			var item = reset.Items.Single(i => i.InstanceId == id);
			Assert.True(item.IsInWorld && item.OwnerPeerId < 0 && !item.IsSimulating);
			// Both the dropped and the held item are back home, ownerless and still.
			Near(home, new Vector3(item.X, item.Y, item.Z));
		}
	}

	[Fact]
	public void The_pawns_inventory_node_sends_equip_use_and_drop_from_input_and_holds_the_item_at_the_anchor() {
		using var rig = StartOnItemLevel("Alice");
		var alice = rig.Clients[0];
		var pawn = Pawn(alice)!;
		var use = GiveVaseAUse(rig);
		PickUp(rig, alice, "flashlight_1", "vase_1");
		// The first pickup equips slot 0, so the flashlight is held.
		rig.Until(() => pawn.Inventory.HeldInstanceId == "flashlight_1");
		// The held view is parented under the pawn's HeldItemAnchor.
		Assert.Same(pawn.HeldItemAnchor, pawn.Inventory.HeldView!.GetParent());
		Assert.Equal("FlashlightHeld", pawn.Inventory.HeldView.Name);

		// Key 2 requests slot index 1, the vase.
		alice.Viewport.PushInput(new InputEventKey { Keycode = Key.Key2, Pressed = true });
		rig.Until(() => pawn.Inventory.HeldInstanceId == "vase_1");
		Assert.Equal("BookHeld", pawn.Inventory.HeldView!.Name);
		Assert.Same(pawn.HeldItemAnchor, pawn.Inventory.HeldView.GetParent());

		// Shift with a left click sends the use request, which the recorder on the server counts.
		alice.Viewport.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, ShiftPressed = true });
		rig.Until(() => use.Uses.Count == 1);

		// G drops the equipped vase, and the hand returns to the flashlight.
		alice.Viewport.PushInput(new InputEventKey { Keycode = Key.G, Pressed = true });
		rig.Until(() => pawn.Inventory.HeldInstanceId == "flashlight_1");
		Assert.True(Item(alice, "vase_1").IsInWorld);
		// Counts only children not queued for deletion, since the replaced view may be freed
		// later; exactly one view is left.
		Assert.Equal(1, pawn.HeldItemAnchor.GetChildren().Count(c => !c.IsQueuedForDeletion()));
	}

	[Fact]
	public void Round_start_rolls_each_loot_location_from_the_round_seed_and_spawns_items_players_can_tap() {
		using var rig = StartOnItemLevel("Alice");
		var alice = rig.Clients[0];
		var server = rig.Server.Match;

		// Eight locations pick one of two items each, so a roll not seeded from the round seed and
		// the location id matches all of them only by a 1-in-256 chance.
		var expected = new List<string>();
		foreach (var location in Descendants(server.World!).OfType<LootSpawnLocation>()) {
			var table = location.Table!;
			// A roll input's index is the entry's position in its table, which becomes the index
			// part of the spawned id.
			var inputs = table.Entries.Select((e, i) => new LootRollInput(i, e.ItemId, e.Chance, e.Weight)).ToList();
			// Each location gets its own Random, seeded from the round seed and its location id,
			// mirroring the spawn done at round start.
			var rolls = LootRoller.Roll(inputs, location.Rule, table.NothingWeight, new Random(LootSeedDeriver.Derive(server.RoundSeed, location.LocationId)));
			expected.AddRange(rolls.Select(r => $"loot:{location.LocationId}:{r.Index}:{r.ItemId}"));
		}
		// Ten items across eight locations, so some locations yield more than one item.
		Assert.Equal(10, expected.Count);
		var spawned = WorldItems(alice).Where(i => i.EffectiveObjectId.StartsWith("loot:")).ToList();
		// Compared after sorting, since tree order and roll order may differ.
		Assert.Equal(expected.Order(), spawned.Select(i => i.EffectiveObjectId).Order());
		// Each spawned id ends with the item id of its own definition.
		Assert.All(spawned, i => Assert.EndsWith(":" + i.Definition!.ItemId, i.EffectiveObjectId));
		var onShelf = spawned.Single(i => i.EffectiveObjectId.StartsWith("loot:shelf:"));
		// The shelf loot stands at x = 1, behind the flashlight at x = 1.8 from a spawn at x = 3
		// looking along -X.
		Near(new Vector3(1, 1.8f, 0), onShelf.GlobalPosition);
		Assert.True(onShelf.Visible);

		// The shelf item stands behind flashlight_1 on the player's view ray.
		PickUp(rig, alice, "flashlight_1");
		alice.Send(new InteractBeginPacket { ObjectId = onShelf.EffectiveObjectId, Kind = (byte)InteractionKind.Tap });
		// It lands in slot 1 because the flashlight holds slot 0.
		rig.Until(() => Hand(alice).Slots[1] == onShelf.EffectiveObjectId);
		Assert.False(onShelf.Visible);
	}

	[Theory]
	[InlineData(float.NaN)]
	[InlineData(0f)]
	[InlineData(-1f)]
	public void A_weighted_pick_skips_entries_without_a_positive_weight(float badWeight) {
		// Chance 1 and a nothing weight of 0 mean one entry is always picked. Over 20 seeds it
		// must always be "b", since "a" has no positive weight.
		var inputs = new[] { new LootRollInput(0, "a", 1, badWeight), new LootRollInput(1, "b", 1, 1) };
		for (int seed = 0; seed < 20; seed++)
			Assert.Equal("b", Assert.Single(LootRoller.Roll(inputs, LootSpawnRule.WeightedPickOne, 0, new Random(seed))).ItemId);
	}
}
