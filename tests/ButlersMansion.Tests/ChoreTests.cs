/*
 * Checks the chore flow of a test level: chores are registered on the server and the clients,
 * dealt to innocents, completed through interactions, and mirrored to clients as packets. Level
 * and AddToLobby give each peer its own copy of the level and register it again, so a scene node
 * has the same effective id on every peer. ServerObject maps a node path to the server-side object
 * with that id, and Context asks the server for a peer's interaction context. Each test either
 * drives the server objects directly (OnHoldComplete, OnTap, ServerAssignChores) or sends packets
 * from clients, then steps the rig until the client state catches up.
 */
using ButlersMansion.Game.Chores;
using ButlersMansion.Game.Chores.FixLeakage;
using ButlersMansion.Game.Chores.Laundry;
using ButlersMansion.Game.Chores.SweepFloor;
using ButlersMansion.Game.World;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Roles;
using ButlersMansion.Match.Rules.State;
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Tests;

/// <summary>
/// The chores of a level (Data/Chores/chores.tscn: a leak, a floor with two sweep zones, laundry
/// with its basket, and a broom) dealt, done and credited between a server and clients.
/// </summary>
public class ChoreTests {
	/// <summary>
	/// Ends with a slash so that scene file names can be appended directly.
	/// </summary>
	private const string Data = "res://tests/ButlersMansion.Tests/Data/Chores/";
	/// <summary>
	/// Item ids of the level's broom and laundry basket, as the server pickup action expects them.
	/// </summary>
	private const string BroomId = "item_chores_broom", BasketId = "item_chores_laundry_basket";

	/// <summary>
	/// Builds a new instance on each call, so each peer that AddToLobby feeds gets its own node
	/// tree.
	/// </summary>
	private static Node3D Level() => GD.Load<PackedScene>(Data + "chores.tscn").Instantiate<Node3D>();

	/// <summary>Adds the nodes to each peer's lobby world and registers the world again, as the
	/// scene director does after a load.</summary>
	private static void AddToLobby(MatchRig rig, Func<Node> build) {
		// Prepending the server makes it register the level before any client does, and each peer
		// calls build once.
		foreach (var peer in rig.Clients.Prepend(rig.Server)) {
			var world = peer.Match.World!;
			world.AddChild(build());
			// World objects and inventory are registered before chores, and the chore registration
			// is given this same world-object registry.
			peer.Match.WorldObjects.RegisterFromScene(world);
			peer.Match.Inventory.RegisterFromScene(world);
			peer.Match.Chores.RegisterFromScene(world, peer.Match.WorldObjects);
		}
	}

	/// <summary>
	/// Finds the server's node at the path, takes its EffectiveObjectId and casts the server object
	/// stored under that id to T; a node with a different server type throws InvalidCastException.
	/// </summary>
	private static T ServerObject<T>(MatchRig rig, string path) where T : class =>
		(T)rig.Server.Match.WorldObjects.ServerObjectsView[rig.Server.Match.World!.GetNode<InteractableObject>(path).EffectiveObjectId];

	/// <summary>
	/// Built by the server for the peer, so descriptor checks reflect server-side state, such as a
	/// broom picked up just before.
	/// </summary>
	private static InteractionContext Context(MatchRig rig, MatchRig.Peer peer) => rig.Server.Match.WorldObjects.BuildInteractionContext(peer.PeerId);

	[Fact]
	public void Role_reveal_deals_the_level_chores_to_the_innocents_and_the_round_ends_for_them_when_all_are_done() {
		using var rig = MatchRig.Start("Alice", "Bob", "Carol");
		var mansion = GD.Load<PackedScene>(Data + "chore_mansion.tscn");
		// Set on every peer before the round starts, so the round loads the chore mansion.
		foreach (var peer in rig.Clients.Prepend(rig.Server)) peer.Match.WorldSceneOverride = mansion;
		// Recording starts before the round, so the assignment packets sent at role reveal are
		// captured.
		var packets = rig.Clients.ToDictionary(c => c, c => c.Record<ChoreAssignmentPacket>());
		rig.StartRound();
		var chores = rig.Server.Match.Chores;
		var innocents = rig.Innocents.ToList();

		// With three players there are two innocents, and the three chores are split between them
		// as one and two.
		Assert.Equal(new[] { "fix_leak", "laundry", "sweep_hall" }, innocents.SelectMany(c => c.Match.Chores.MyAssignedChores).Order());
		Assert.Equal(new[] { 1, 2 }, innocents.Select(c => c.Match.Chores.MyAssignedChores.Count).Order());
		// Each innocent receives exactly one assignment packet, and it lists the same chores the
		// client now holds.
		Assert.All(innocents, c => Assert.Equal(c.Match.Chores.MyAssignedChores, Assert.Single(packets[c]).Assigned));
		Assert.Empty(packets[rig.Murderer]);
		foreach (var innocent in innocents) {
			// Each assigned chore appears as an unchecked "[ ] " row. Labels queued for deletion
			// are skipped because old rows can still be children until they are freed.
			var list = innocent.Match.World!.GetNode("UI/Root/Views/ActionView/ChoresPanel/Margin/Content/List");
			Assert.Equal(innocent.Match.Chores.MyAssignedChores.Select(id => "[ ] " + chores.GetDisplayName(id)),
				list.GetChildren().OfType<Label>().Where(l => !l.IsQueuedForDeletion()).Select(l => l.Text));
		}

		// Pairs every dealt chore with the peer it was dealt to.
		var work = innocents.SelectMany(c => c.Match.Chores.MyAssignedChores.Select(id => (c.PeerId, id))).ToList();
		// The murderer was dealt no chore, so the server refuses to credit one to them.
		Assert.False(chores.ServerNotifyChoreCompleted(work[0].id, rig.Murderer.PeerId));
		foreach (var (peer, id) in work.SkipLast(1)) Assert.True(chores.ServerNotifyChoreCompleted(id, peer));
		// Ten steps with one chore still open leave the match in Action.
		rig.Step(10);
		Assert.Equal(MatchPhase.Action, rig.Server.Match.PhaseMachine.Current.Id);
		// The last completion finishes every dealt chore, and every client moves to Result with
		// the innocents as winner.
		Assert.True(chores.ServerNotifyChoreCompleted(work[^1].id, work[^1].PeerId));
		rig.Until(() => rig.Clients.All(c => c.Match.PhaseMachine.Current?.Id == MatchPhase.Result));
		Assert.All(rig.Clients, c => Assert.Equal(RoundWinner.Innocents, c.Match.Rules.Winner));
	}

	[Fact]
	public void Fixing_the_leak_is_a_2_5_s_hold_of_the_assigned_player_that_completes_the_chore_and_recolours_the_pipe() {
		using var rig = MatchRig.Start("Alice", "Bob");
		AddToLobby(rig, Level);
		var (alice, bob) = (rig.Clients[0], rig.Clients[1]);
		// Alice's events should show the started and completed events, and Bob's rejections should
		// show why his hold was refused.
		var events = alice.Record<WorldObjectEventPacket>();
		var rejected = bob.Record<InteractRejectedPacket>();
		rig.Server.Match.Chores.ServerAssignChores(alice.PeerId, new[] { "fix_leak" });
		// Waits until the assignment reaches Alice's client, before reading pipe state there.
		rig.Until(() => alice.Match.Chores.IsMyAssignedChore("fix_leak"));
		var pipe = alice.Match.World!.GetNode<LeakagePipeObject>("Chores/FixLeak/Pipe");
		var material = (StandardMaterial3D)pipe.GetNode<MeshInstance3D>("Mesh").MaterialOverride!;
		// A client-side context for Alice built by hand, with an empty capability list.
		var aliceContext = new InteractionContext(alice.PeerId, true, Array.Empty<string>());
		Assert.Equal(pipe.LeakingColor, material.AlbedoColor);
		Assert.Equal(InteractionKind.Hold, pipe.GetClientDescriptor(aliceContext)?.Kind);

		// Both pawns stand on the lobby's spawn ring looking at the pipe in its middle.
		var hold = new InteractBeginPacket { ObjectId = pipe.EffectiveObjectId, Kind = (byte)InteractionKind.Hold };
		// Bob is not assigned the leak, so the server has no descriptor for him and rejects his
		// hold (asserted below).
		bob.Send(hold);
		alice.Send(hold);
		rig.Until(() => events.Any(e => e.EventKey == "chore.fix_leakage.started"));
		// The hold is timed from the server tick at which the started event is seen, so the
		// duration is measured on the server clock.
		ulong started = rig.Server.Tick.CurrentTick;
		rig.Until(() => alice.Match.Chores.IsMyCompletedChore("fix_leak"));

		Assert.InRange(rig.Server.Tick.CurrentTick - started, 72ul, 78ul);
		Assert.Equal(InteractionRejectReason.NoDescriptor, Assert.Single(rejected).Reason);
		Assert.True(rig.Server.Match.Chores.TryGetServerChore<FixLeakageChore>("fix_leak", out var chore) && chore.IsComplete);
		// Each event arrives twice, first under the pipe's object id and then under the chore id,
		// with started before completed.
		Assert.Equal(new[] { (pipe.EffectiveObjectId, "chore.fix_leakage.started"), ("fix_leak", "chore.fix_leakage.started"),
			(pipe.EffectiveObjectId, "chore.fix_leakage.completed"), ("fix_leak", "chore.fix_leakage.completed") },
			events.Select(e => (e.ObjectId, e.EventKey)));
		Assert.True(alice.Match.Chores.TryGetState<ChoreStatePacket>("fix_leak", out var state) && state.IsComplete);
		Assert.Equal(pipe.FixedColor, material.AlbedoColor);
		// Once the chore is complete, the pipe offers Alice no interaction.
		Assert.Null(pipe.GetClientDescriptor(aliceContext));
	}

	[Fact]
	public void Sweeping_needs_a_broom_takes_each_zone_once_and_the_last_zone_completes_the_floor() {
		using var rig = MatchRig.Start("Alice");
		AddToLobby(rig, Level);
		var alice = rig.Clients[0];
		var hub = rig.Server.Match.WorldObjects;
		var states = alice.Record<ChoreStatePacket>();
		rig.Server.Match.Chores.ServerAssignChores(alice.PeerId, new[] { "sweep_hall" });
		rig.Until(() => alice.Match.Chores.IsMyAssignedChore("sweep_hall"));
		var zoneA = ServerObject<ServerSweepZone>(rig, "Chores/Sweep/ZoneA");
		var zoneB = ServerObject<ServerSweepZone>(rig, "Chores/Sweep/ZoneB");
		// Without a broom the zone offers nothing, even to the assigned player.
		Assert.Null(zoneA.GetDescriptor(Context(rig, alice)));

		Assert.True(hub.ServerTryPickupWorldItemAction(alice.PeerId, BroomId).Succeeded);
		Assert.Equal(InteractionKind.Hold, zoneA.GetDescriptor(Context(rig, alice))?.Kind);
		// Calls the hold completion directly, skipping the timed hold.
		zoneA.OnHoldComplete(alice.PeerId, hub);
		rig.Until(() => states.Count == 1);
		// One of two zones swept gives progress 0.5; the chore stays open.
		Assert.Equal((false, 0.5f), (states[0].IsComplete, states[0].Progress01));
		Assert.Null(zoneA.GetDescriptor(Context(rig, alice)));
		// A hand-built client context whose capabilities include "broom".
		var withBroom = new InteractionContext(alice.PeerId, true, new[] { "broom" });
		Assert.Null(alice.Match.World!.GetNode<SweepZoneObject>("Chores/Sweep/ZoneA").GetClientDescriptor(withBroom));
		Assert.NotNull(alice.Match.World!.GetNode<SweepZoneObject>("Chores/Sweep/ZoneB").GetClientDescriptor(withBroom));

		zoneB.OnHoldComplete(alice.PeerId, hub);
		rig.Until(() => alice.Match.Chores.IsMyCompletedChore("sweep_hall"));
		// The second zone brings progress to 1 and marks the chore complete in the last state
		// packet.
		Assert.Equal((true, 1f), (states[^1].IsComplete, states[^1].Progress01));
		Assert.True(rig.Server.Match.Chores.TryGetServerChore<SweepFloorChore>("sweep_hall", out var chore) && chore.IsComplete);
	}

	[Fact]
	public void Laundry_is_done_by_putting_the_carried_basket_down_at_the_drop_zone() {
		using var rig = MatchRig.Start("Alice");
		AddToLobby(rig, Level);
		var alice = rig.Clients[0];
		var hub = rig.Server.Match.WorldObjects;
		var events = alice.Record<WorldObjectEventPacket>();
		rig.Server.Match.Chores.ServerAssignChores(alice.PeerId, new[] { "laundry" });
		rig.Until(() => alice.Match.Chores.IsMyAssignedChore("laundry"));
		var drop = ServerObject<ServerLaundryDropZone>(rig, "Chores/Laundry/Drop");
		Assert.True(rig.Server.Match.Chores.TryGetServerChore<LaundryChore>("laundry", out var chore));
		// Without the basket the drop zone has no descriptor.
		Assert.Null(drop.GetDescriptor(Context(rig, alice)));
		// A tap without the basket is ignored by the drop zone itself, so the chore stays
		// incomplete.
		drop.OnTap(alice.PeerId, hub);
		Assert.False(chore.IsComplete);

		Assert.True(hub.ServerTryPickupWorldItemAction(alice.PeerId, BasketId).Succeeded);
		Assert.Equal(InteractionKind.Tap, drop.GetDescriptor(Context(rig, alice))?.Kind);
		drop.OnTap(alice.PeerId, hub);
		rig.Until(() => alice.Match.Chores.IsMyCompletedChore("laundry"));

		Assert.True(chore.IsComplete);
		// Dropping the basket leaves Alice with no equipped capability.
		Assert.Empty(rig.Server.Match.Inventory.GetEquippedCapabilities(alice.PeerId));
		// The placement event is keyed by the drop zone's id and the completion event by the chore
		// id, in that order.
		Assert.Equal(new[] { (drop.Id, "chore.laundry.placed"), ("laundry", "chore.laundry.completed") }, events.Select(e => (e.ObjectId, e.EventKey)));
	}

	/// <summary>A leak chore authored as shared (the shipped chore nodes are exclusive and credit the actor).</summary>
	private sealed class SharedLeakNode : FixLeakageChoreNode {
		/// <summary>
		/// Set per theory case, so the same node can carry either credit policy.
		/// </summary>
		public ChoreCreditPolicy Credit { get; init; }
		protected override ChoreAssignmentPolicy AssignmentPolicy => ChoreAssignmentPolicy.Shared;
		protected override ChoreCreditPolicy CreditPolicy => Credit;
	}

	[Theory]
	[InlineData(ChoreCreditPolicy.AllAssignedPlayers)]
	[InlineData(ChoreCreditPolicy.AssignedActorOnly)]
	public void A_shared_chore_is_dealt_to_every_innocent_and_credits_the_holders_its_policy_names_once(ChoreCreditPolicy policy) {
		using var rig = MatchRig.Start("Alice", "Bob", "Carol");
		// Adds a shared leak beside the level's chores; the pipe gets a "Mesh" child like the
		// shipped pipe in the leak test.
		AddToLobby(rig, () => {
			var level = Level();
			var shared = new SharedLeakNode { Name = "SharedLeak", ChoreId = "shared_leak", Credit = policy };
			var pipe = new LeakagePipeObject { Name = "Pipe" };
			pipe.AddChild(new MeshInstance3D { Name = "Mesh" });
			shared.AddChild(pipe);
			level.AddChild(shared);
			return level;
		});
		var (alice, bob, carol) = (rig.Clients[0], rig.Clients[1], rig.Clients[2]);
		var chores = rig.Server.Match.Chores;
		var bobPackets = bob.Record<ChoreAssignmentPacket>();
		// Roles are assigned directly: Carol is the murderer, and Alice and Bob are innocents.
		foreach (var c in rig.Clients) rig.Server.Match.Players.ServerAssignRole(c.PeerId, c == carol ? Role.Murderer : Role.Innocent);
		// A seeded Random keeps the deal repeatable from run to run.
		chores.ServerAssignChoresToInnocents(4, new Random(7));
		// Waits for Bob's assignment packet and Alice's list, so both innocents have been dealt
		// before checking.
		rig.Until(() => bobPackets.Count == 1 && alice.Match.Chores.MyAssignedChores.Count > 0);

		var dealt = new[] { alice, bob }.Select(c => c.Match.Chores.MyAssignedChores).ToList();
		// The shared chore goes to both innocents, while each exclusive chore goes to exactly one
		// of them.
		Assert.All(dealt, ids => Assert.Contains("shared_leak", ids));
		Assert.Equal(new[] { "fix_leak", "laundry", "sweep_hall" }, dealt.SelectMany(ids => ids).Where(id => id != "shared_leak").Order());
		Assert.Empty(carol.Match.Chores.MyAssignedChores);

		ServerObject<ServerLeakagePipe>(rig, "Chores/SharedLeak/Pipe").OnHoldComplete(alice.PeerId, rig.Server.Match.WorldObjects);
		rig.Until(() => alice.Match.Chores.IsMyCompletedChore("shared_leak"));
		// Extra steps give any credit packet for Bob time to arrive before counting.
		rig.Step(10);
		bool all = policy == ChoreCreditPolicy.AllAssignedPlayers;
		Assert.Equal(all, bob.Match.Chores.IsMyCompletedChore("shared_leak"));
		// Bob receives a second assignment packet only when the policy credits every assigned
		// player; otherwise he keeps only the deal packet.
		Assert.Equal(all ? 2 : 1, bobPackets.Count);
		// The shared chore has already been credited, so completing it again is refused.
		Assert.False(chores.ServerNotifyChoreCompleted("shared_leak", alice.PeerId));
	}

	[Fact]
	public void Registration_keeps_invalid_chores_out_of_the_deal_and_clients_record_only_definitions() {
		using var rig = MatchRig.Start("Alice");
		AddToLobby(rig, () => {
			var level = Level();
			// An id containing a space and capitals.
			level.AddChild(new LaundryChoreNode { Name = "BadId", ChoreId = "Bad Id" });
			// A leak chore with no pipe under it.
			level.AddChild(new FixLeakageChoreNode { Name = "NoPipe", ChoreId = "no_pipe", DisplayName = "Dry pipe" });
			// Two sweep zones share the key "x".
			var twins = new SweepFloorChoreNode { Name = "Twins", ChoreId = "twin_zones" };
			twins.AddChild(new SweepZoneObject { Name = "Z1", ZoneKey = "x" });
			twins.AddChild(new SweepZoneObject { Name = "Z2", ZoneKey = "x" });
			level.AddChild(twins);
			return level;
		});
		var alice = rig.Clients[0];
		var chores = rig.Server.Match.Chores;

		// None of the three added chores is assignable, so only the level's own chores remain in
		// the deal.
		Assert.Equal(new[] { "fix_leak", "laundry", "sweep_hall" }, chores.ServerAssignableChoreIds.Order());
		Assert.Empty(alice.Match.Chores.ServerChoreIds);
		// A client keeps a definition for each chore it registered, including the ones the server
		// rejected, except the chore with the bad id.
		Assert.Equal(new[] { "fix_leak", "laundry", "no_pipe", "sweep_hall", "twin_zones" },
			alice.Match.Chores.Definitions.Select(d => d.InstanceId).Order());
		Assert.Equal(("Fix the leak", "Dry pipe"), (alice.Match.Chores.GetDisplayName("fix_leak"), alice.Match.Chores.GetDisplayName("no_pipe")));

		// Asking for the two rejected chores along with a valid one deals only the valid one.
		chores.ServerAssignChores(alice.PeerId, new[] { "no_pipe", "twin_zones", "fix_leak" });
		rig.Until(() => alice.Match.Chores.MyAssignedChores.Count > 0);
		Assert.Equal(new[] { "fix_leak" }, alice.Match.Chores.MyAssignedChores);
	}
}
