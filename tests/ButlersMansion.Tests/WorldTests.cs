/*
 * Builds one small level the same way on the server and on each client of a MatchRig, then drives
 * a client's local pawn the way a player would. Each interaction turns the pawn to a yaw and waits
 * until its interactor hovers the target and the server holds the matching view ray. It then
 * pushes interact presses or sends raw interaction packets. Outcomes are read from recorded
 * packets, from node state on clients and server, and from replicated state packets. PlaceLevel
 * has to run before any tap, because it registers the objects with each peer's world object
 * registry; objects that act only in the Action phase also need EnterAction first.
 */
using ButlersMansion.Game.Audio;
using ButlersMansion.Game.Items;
using ButlersMansion.Game.Pawn;
using ButlersMansion.Game.World;
using ButlersMansion.Game.World.Bodies;
using ButlersMansion.Game.World.Demo;
using ButlersMansion.Game.World.Interactables.Door;
using ButlersMansion.Game.World.Interactables.LightSwitch;
using ButlersMansion.Game.World.Interactables.MeetingBell;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Game.World.Lamp;
using ButlersMansion.Game.World.Lobby;
using ButlersMansion.Game.World.Locking;
using ButlersMansion.Game.World.Props.Audio.Gramophone;
using ButlersMansion.Game.World.Props.Lighting.LightSwitch;
using ButlersMansion.Game.World.Props.Wardrobe;
using ButlersMansion.Game.World.Responders;
using ButlersMansion.Match.Actions;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Rules.State;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Tests;

/// <summary>
/// World objects placed in a level on the server and a client on 127.0.0.1, used as a player
/// would: the client's pawn turns to the object, its interactor hovers it and the interact key is
/// pressed; the server's hub checks the request and the object's state and events come back.
/// </summary>
public class WorldTests {
	[Fact]
	public void Door_tap_opens_and_closes_it_on_every_peer_and_late_joiners_get_its_state() {
		using var rig = MatchRig.Start("Alice");
		var alice = rig.Clients[0];
		// Events are kept in arrival order, so the counts awaited below double as indexes into the
		// list.
		var events = alice.Record<WorldObjectEventPacket>();
		// There is no EnterAction here, so the door is used in the phase the rig starts in.
		PlaceLevel(rig, level => level.AddChild(Door("door", Spot(alice, 90))));
		var door = Node<DoorObject>(alice, "Door");
		// This is the blocking box that Door() adds; its Disabled flag follows the door's open
		// state.
		var collision = door.GetNode<CollisionShape3D>("Collision");

		Tap(rig, alice, 90, door);
		rig.Until(() => events.Count == 1);
		Assert.Equal("door.opened", events[0].EventKey);
		Assert.True(door.IsOpen);
		// The door turns a quarter turn about its own origin; the 3 is the number of decimal
		// places compared.
		Assert.Equal(90f, door.RotationDegrees.Y, 3);
		Assert.True(collision.Disabled);
		// The server's copy of the door is open too, not just the client's.
		Assert.True(Node<DoorObject>(rig.Server, "Door").IsOpen);

		// Bob joins after the open and never receives door.opened, so his open state can only come
		// from the replicated state packet.
		var bob = rig.Join("Bob");
		rig.Until(() => bob.Match.WorldObjects.TryGetState<DoorStatePacket>("door", out var state) && state.IsOpen);

		Tap(rig, alice, 90, door);
		rig.Until(() => events.Count == 2);
		Assert.Equal("door.closed", events[1].EventKey);
		Assert.False(door.IsOpen);
		// Closing turns the door back to 0 degrees and re-enables its blocking box.
		Assert.Equal(0f, door.RotationDegrees.Y, 3);
		Assert.False(collision.Disabled);
	}

	[Fact]
	public void Responders_react_to_their_emitters_event_on_the_client() {
		using var rig = MatchRig.Start("Alice");
		var alice = rig.Clients[0];
		PlaceLevel(rig, level => {
			level.AddChild(Door("door", Spot(alice, 90)));
			// The paths are resolved from each responder, which is a sibling of Door under Level,
			// so "../Door" points at the door.
			var emitters = new Godot.Collections.Array<NodePath> { new("../Door") };
			// A generator stream lets the sound player start without any audio file.
			level.AddChild(new SoundResponder { Name = "Sound", EventKey = "door.opened", EmitterPaths = emitters, Stream = new AudioStreamGenerator() });
			level.AddChild(new ParticleResponder { Name = "Particles", EventKey = "door.opened", EmitterPaths = emitters });
			// This responder listens for door.closed, so after a single open tap it has to stay at
			// zero restarts.
			level.AddChild(new ParticleResponder { Name = "ClosedParticles", EventKey = "door.closed", EmitterPaths = emitters });
			var library = new AnimationLibrary();
			library.AddAnimation("swing", new Animation { Length = 1f });
			var player = new AnimationPlayer { Name = "Player" };
			// The library is registered under the empty name, so its animation is addressed as
			// plain "swing".
			player.AddAnimationLibrary("", library);
			level.AddChild(player);
			level.AddChild(new AnimationResponder { Name = "Animation", EventKey = "door.opened", EmitterPaths = emitters, AnimationPlayerPath = new("../Player"), AnimationName = "swing" });
			// Glow starts hidden, so only the Show responder can make it visible.
			level.AddChild(new Node3D { Name = "Glow", Visible = false });
			level.AddChild(new VisibilityResponder { Name = "Visibility", EventKey = "door.opened", EmitterPaths = emitters, TargetPath = new("../Glow"), Mode = VisibilityResponder.VisibilityMode.Show });
		});
		EnterAction(rig);

		Tap(rig, alice, 90, Node<DoorObject>(alice, "Door"));
		var sound = Node<SoundResponder>(alice, "Sound");
		// Only the sound is awaited; the other responders are asserted right after it, without a
		// wait of their own.
		rig.Until(() => sound.Playing);
		Assert.Equal(1, Node<ParticleResponder>(alice, "Particles").RestartCount);
		Assert.Equal(0, Node<ParticleResponder>(alice, "ClosedParticles").RestartCount);
		Assert.Equal("swing", Node<AnimationPlayer>(alice, "Player").CurrentAnimation);
		Assert.True(Node<Node3D>(alice, "Glow").Visible);
	}

	[Fact]
	public void Keyhole_peek_pins_the_peeker_who_is_put_out_when_its_door_opens_and_leaves_by_tapping_again() {
		using var rig = MatchRig.Start("Alice");
		var alice = rig.Clients[0];
		var pawn = LocalPawn(alice);
		var stand = pawn.GlobalPosition;
		// The exit point lies 0.3 m along +X from where the pawn stands.
		var exit = stand + new Vector3(0.3f, 0, 0);
		PlaceLevel(rig, level => {
			level.AddChild(Door("door", Spot(alice, 90)));
			// The keyhole is straight ahead at yaw 0 and the door is to the side at yaw 90.
			var keyhole = new KeyholePeekObject { Name = "Keyhole", ObjectId = "keyhole", Position = Spot(alice, 0), DoorPath = new("../Door") };
			keyhole.AddChild(Box(0.8f));
			keyhole.AddChild(new Camera3D { Name = "PeekCamera" });
			// The peeker stands where the pawn stands, facing the door, and steps out 0.3 m back.
			keyhole.AddChild(new Node3D { Name = "OccupiedAnchor", Position = stand - keyhole.Position, RotationDegrees = new Vector3(0, 90, 0) });
			// The anchors are children of the keyhole, so subtracting its position puts them at
			// the global points stand and exit, with Level at the origin.
			keyhole.AddChild(new Node3D { Name = "ExitAnchor", Position = exit - keyhole.Position });
			level.AddChild(keyhole);
		});
		EnterAction(rig);
		var keyhole = Node<KeyholePeekObject>(alice, "Keyhole");
		var door = Node<DoorObject>(alice, "Door");
		// Action results are recorded here to catch the peek refusal further down.
		var results = alice.Record<GameplayActionResultPacket>();

		Tap(rig, alice, 0, keyhole);
		rig.Until(() => keyhole.OccupantPeerId == alice.PeerId);
		// While peeking, the pawn is held in place and the view switches to the keyhole's
		// PeekCamera.
		Assert.True(pawn.IsPlacementLocked);
		Assert.True(keyhole.GetNode<Camera3D>("PeekCamera").Current);

		// The door is opened in front of the peeker (the server holds its view at the occupied pose).
		alice.Send(new InteractBeginPacket { ObjectId = "door", Kind = (byte)InteractionKind.Tap });
		rig.Until(() => keyhole.OccupantPeerId == 0);
		Assert.True(door.IsOpen);
		Assert.False(pawn.IsPlacementLocked);
		// The peeker is moved to ExitAnchor, to within a millimetre.
		Assert.True(pawn.GlobalPosition.DistanceTo(exit) < 0.001f);

		// While it stands open the client offers no peek and the server refuses one.
		Look(rig, alice, 0, null);
		// Clearing the list makes results[0] the answer to this request.
		results.Clear();
		alice.Send(new InteractBeginPacket { ObjectId = "keyhole", Kind = (byte)InteractionKind.Tap });
		rig.Until(() => results.Count > 0);
		// The refusal comes back as an action result with TargetUnavailable, not as an
		// InteractRejected packet.
		Assert.Equal(("keyhole_peek.enter", (int)GameplayActionBlockReason.TargetUnavailable), (results[0].ActionId, results[0].BlockReason));

		// Closed again, the keyhole takes the peeker back at once (being put out starts no cooldown),
		// and a second tap, out of the body's view, leaves by the spot's loose reach.
		Tap(rig, alice, 90, door);
		rig.Until(() => !door.IsOpen);
		Tap(rig, alice, 0, keyhole);
		rig.Until(() => keyhole.OccupantPeerId == alice.PeerId);
		Tap(rig, alice, 90, keyhole);
		rig.Until(() => keyhole.OccupantPeerId == 0);
		// The server side is checked as well, since the client's OccupantPeerId only mirrors it.
		Assert.False(rig.Server.Match.WorldObjects.TryGetServerOccupancyForPeer(alice.PeerId, out _));
	}

	[Fact]
	public void Light_switch_toggles_its_lamps_and_the_knob_sets_them_to_its_own_state() {
		using var rig = MatchRig.Start("Alice");
		var alice = rig.Clients[0];
		var events = alice.Record<WorldObjectEventPacket>();
		PlaceLevel(rig, level => {
			// The lamp sits 3 m behind the pawn, so it is never hovered while the switch or the
			// knob is faced.
			var lamp = new LampObject { Name = "Lamp", ObjectId = "lamp", StartsOn = false, Position = Spot(alice, 180, 3) };
			lamp.AddChild(new OmniLight3D { Name = "Light" });
			level.AddChild(lamp);
			var lightSwitch = new LightSwitchObject { Name = "Switch", ObjectId = "switch", Position = Spot(alice, 90) };
			// This path is resolved from the switch, whose sibling is Lamp.
			lightSwitch.LinkedLampPaths.Add(new NodePath("../Lamp"));
			lightSwitch.AddChild(Box(0.3f));
			level.AddChild(lightSwitch);
			var knob = new LightSwitchKnobObject { Name = "Knob", ObjectId = "knob", Position = Spot(alice, 0) };
			knob.LinkedLampPaths.Add(new NodePath("../Lamp"));
			knob.AddChild(Box(0.3f));
			// Pivot is the node the knob turns; it is compared with OnRotationDegrees below.
			knob.AddChild(new Node3D { Name = "Pivot" });
			level.AddChild(knob);
		});
		EnterAction(rig);
		var lamp = Node<LampObject>(alice, "Lamp");
		var light = lamp.GetNode<OmniLight3D>("Light");
		var knob = Node<LightSwitchKnobObject>(alice, "Knob");
		// StartsOn is false, so the light is hidden before any tap.
		Assert.False(light.Visible);

		Tap(rig, alice, 90, Node<LightSwitchObject>(alice, "Switch"));
		// One tap gives two events, the switch click and then the lamp startup, in the order
		// asserted below.
		rig.Until(() => events.Count == 2);
		Assert.True(lamp.IsOn);
		Assert.True(light.Visible);
		Assert.Equal(new[] { "switch:lightswitch.click", "lamp:lamp.startup" }, events.Select(e => $"{e.ObjectId}:{e.EventKey}"));

		// The knob starts off: turning it on leaves the lit lamp alone, turning it off puts it out.
		Tap(rig, alice, 0, knob);
		// Only the knob's click arrives; the lamp, already on, emits nothing.
		rig.Until(() => events.Count == 3);
		Assert.True(alice.Match.WorldObjects.TryGetState<LightSwitchKnobStatePacket>("knob", out var state) && state.IsOn);
		Assert.Equal(knob.OnRotationDegrees, knob.GetNode<Node3D>("Pivot").RotationDegrees);
		Assert.True(lamp.IsOn);
		Tap(rig, alice, 0, knob);
		// Two more events arrive, a click and the lamp shutdown, for a total of five.
		rig.Until(() => events.Count == 5);
		Assert.False(lamp.IsOn);
		Assert.False(light.Visible);
		// Skip(2) drops the two events from the switch tap.
		Assert.Equal(new[] { "knob:lightswitch.click", "knob:lightswitch.click", "lamp:lamp.shutdown" }, events.Skip(2).Select(e => $"{e.ObjectId}:{e.EventKey}"));
	}

	[Fact]
	public void Gramophone_tap_starts_and_stops_its_music_player() {
		using var rig = MatchRig.Start("Alice");
		var alice = rig.Clients[0];
		PlaceLevel(rig, level => {
			var gramophone = new GramophoneObject { Name = "Gramophone", ObjectId = "gramophone", Position = Spot(alice, 90) };
			gramophone.AddChild(Box(0.5f));
			gramophone.AddChild(new AudioPropagationStreamPlayer3D { Name = "Music" });
			level.AddChild(gramophone);
		});
		EnterAction(rig);
		var gramophone = Node<GramophoneObject>(alice, "Gramophone");
		var music = gramophone.GetNode<AudioPropagationStreamPlayer3D>("Music");

		Tap(rig, alice, 90, gramophone);
		// The test waits on the player's propagated flag, then checks that the replicated
		// gramophone state agrees.
		rig.Until(() => music.IsPropagatedPlaying);
		Assert.True(alice.Match.WorldObjects.TryGetState<GramophoneStatePacket>("gramophone", out var state) && state.IsPlaying);
		Tap(rig, alice, 90, gramophone);
		rig.Until(() => !music.IsPropagatedPlaying);
	}

	[Fact]
	public void Wardrobe_in_the_lobby_dresses_its_occupant_by_id_or_step_and_lets_it_out() {
		using var rig = MatchRig.Start("Alice");
		var alice = rig.Clients[0];
		var pawn = LocalPawn(alice);
		var stand = pawn.GlobalPosition;
		// There is no EnterAction, so the wardrobe is used in the lobby phase.
		PlaceLevel(rig, level => {
			var wardrobe = new WardrobeObject { Name = "Wardrobe", ObjectId = "wardrobe", Position = Spot(alice, 90) };
			wardrobe.AddChild(Box(0.8f));
			wardrobe.AddChild(new Camera3D { Name = "WardrobeCamera" });
			wardrobe.AddChild(new Node3D { Name = "OccupiedAnchor", Position = stand - wardrobe.Position, RotationDegrees = new Vector3(0, 90, 0) });
			// The exit point is 0.5 m along +Z from the standing spot; it is checked after
			// leaving.
			wardrobe.AddChild(new Node3D { Name = "ExitAnchor", Position = stand + new Vector3(0, 0, 0.5f) - wardrobe.Position });
			level.AddChild(wardrobe);
		});
		var wardrobe = Node<WardrobeObject>(alice, "Wardrobe");
		var shirt = pawn.GetNode<MeshInstance3D>("Mannequin/ShirtSlot");
		var pants = pawn.GetNode<MeshInstance3D>("Mannequin/PantsSlot");

		Tap(rig, alice, 90, wardrobe);
		rig.Until(() => wardrobe.OccupantPeerId == alice.PeerId);
		Assert.True(pawn.IsPlacementLocked);
		Assert.True(wardrobe.GetNode<Camera3D>("WardrobeCamera").Current);

		// The shirt is chosen by id, while the pants are stepped by Delta -1 from the current
		// garment; the test expects that step to land on banana_pants.
		alice.Send(new WardrobeSelectGarmentRequestPacket { Slot = "shirt", GarmentId = "ape_shirt" });
		alice.Send(new WardrobeSelectGarmentRequestPacket { Slot = "pants", Delta = -1 });
		// The test waits until both mannequin slots on the client have a mesh.
		rig.Until(() => shirt.Mesh is not null && pants.Mesh is not null);
		Assert.Equal("ape_shirt", alice.Match.Wardrobe.GetGarmentId(alice.PeerId, "shirt"));
		Assert.Equal("banana_pants", alice.Match.Wardrobe.GetGarmentId(alice.PeerId, "pants"));

		// Leaving uses an exit request packet, not a tap.
		alice.Send(new WardrobeExitRequestPacket());
		rig.Until(() => wardrobe.OccupantPeerId == 0);
		Assert.False(pawn.IsPlacementLocked);
		Assert.True(pawn.GlobalPosition.DistanceTo(stand + new Vector3(0, 0, 0.5f)) < 0.001f);
		Assert.False(rig.Server.Match.WorldObjects.TryGetServerOccupancyForPeer(alice.PeerId, out _));
	}

	[Fact]
	public void Map_slot_tapped_by_the_leader_selects_its_map_and_is_offered_to_no_one_else() {
		// Two players join; which one leads is read back from the rig.
		using var rig = MatchRig.Start("Alice", "Bob");
		var leader = rig.Leader;
		var other = rig.Clients.Single(c => c != leader);
		PlaceLevel(rig, level => {
			// Each slot stands at yaw 90 in front of a different player, so each player only ever
			// faces their own slot.
			level.AddChild(MapSlot("LeaderSlot", "dev_map_2", Spot(leader, 90)));
			level.AddChild(MapSlot("OtherSlot", "mansion_v1", Spot(other, 90)));
		});

		Look(rig, other, 90, null); // only the leader is offered a slot
		Tap(rig, leader, 90, Node<MapSlotObject>(leader, "LeaderSlot"));
		// The selection has to reach every client, not just the leader.
		rig.Until(() => rig.Clients.All(c => c.Match.MapSelection.SelectedMapId == "dev_map_2"));
		// On every peer, only the chosen slot shows its Wax node.
		Assert.All(rig.Clients, c => Assert.True(Node<Node3D>(c, "LeaderSlot/Wax").Visible));
		Assert.All(rig.Clients, c => Assert.False(Node<Node3D>(c, "OtherSlot/Wax").Visible));
	}

	[Fact]
	public void Heavy_door_opens_after_a_held_look_and_its_hold_is_cancelled_when_the_view_leaves() {
		using var rig = MatchRig.Start("Alice");
		var alice = rig.Clients[0];
		var events = alice.Record<WorldObjectEventPacket>();
		// Cancels sent by the server are recorded, to read the reason the hold ended.
		var cancels = alice.Record<InteractCancelPacket>();
		PlaceLevel(rig, level => {
			var heavy = new HeavyDoorObject { Name = "Heavy", ObjectId = "heavy", Position = Spot(alice, 90) };
			heavy.AddChild(Box(0.5f));
			level.AddChild(heavy);
		});
		EnterAction(rig);

		Look(rig, alice, 90, Node<HeavyDoorObject>(alice, "Heavy"));
		Press(alice);
		// After 30 steps of holding, nothing has fired yet, so the hold takes longer than that.
		rig.Step(30);
		Assert.Empty(events);
		rig.Until(() => events.Any(e => e.EventKey == "demo.heavy_door.opened"));
		// The key is released only after the open event.
		Press(alice, false);

		// A hold the client did not end itself is ended by the server once the view leaves the door.
		alice.Send(new InteractBeginPacket { ObjectId = "heavy", Kind = (byte)InteractionKind.Hold });
		rig.Step(5);
		// Turning away changes the view ray the server holds, and that change ends the hold.
		Look(rig, alice, 0, null);
		rig.Until(() => cancels.Count > 0);
		Assert.Equal((byte)HoldCancelReason.LookAway, cancels[0].Reason);
		// After 90 more steps no closed event has come, so the cancelled hold completed nothing.
		rig.Step(90);
		Assert.DoesNotContain(events, e => e.EventKey == "demo.heavy_door.closed");
	}

	[Fact]
	public void Lock_control_toggles_its_target_for_anyone_when_manual_and_only_with_the_capability_otherwise() {
		using var rig = MatchRig.Start("Alice");
		var alice = rig.Clients[0];
		var events = alice.Record<WorldObjectEventPacket>();
		var rejects = alice.Record<InteractRejectedPacket>();
		PlaceLevel(rig, level => {
			// The chest has no position or shape; it only serves as the target of both controls.
			level.AddChild(new TestLockable { Name = "Chest", ObjectId = "chest" });
			// Latch keeps the default authority, while KeyLock needs the "key" capability, which
			// Alice is never given here.
			var manual = new LockControlObject { Name = "Latch", ObjectId = "latch", Position = Spot(alice, 90), LockTargetPath = new("../Chest") };
			manual.AddChild(Box(0.3f));
			level.AddChild(manual);
			var keyed = new LockControlObject {
				Name = "KeyLock", ObjectId = "keylock", Position = Spot(alice, 0), LockTargetPath = new("../Chest"),
				Authority = LockControlAuthority.RequiresCapability, RequiredCapability = new Capability { Id = "key" },
			};
			keyed.AddChild(Box(0.3f));
			level.AddChild(keyed);
		});
		EnterAction(rig);
		// The server's object is cast back to TestLockable.Server so its lock state can be read
		// directly.
		var chest = (TestLockable.Server)rig.Server.Match.WorldObjects.ServerObjectsView["chest"];

		Tap(rig, alice, 90, Node<LockControlObject>(alice, "Latch"));
		rig.Until(() => events.Count > 0);
		// The lock event is reported by the chest, not by the latch that was tapped.
		Assert.Equal("chest:lock.locked", $"{events[0].ObjectId}:{events[0].EventKey}");
		Assert.True(chest.Lockable.IsLocked);

		Look(rig, alice, 0, null);
		alice.Send(new InteractBeginPacket { ObjectId = "keylock", Kind = (byte)InteractionKind.Tap });
		rig.Until(() => rejects.Count > 0);
		// Without the capability the control offers Alice no interaction, so the hub answers
		// NoDescriptor rather than a policy block.
		Assert.Equal(InteractionRejectReason.NoDescriptor, rejects[0].Reason);
		Assert.True(chest.Lockable.IsLocked);
	}

	[Fact]
	public void The_body_a_kill_leaves_is_tapped_for_inspection_by_a_living_player() {
		using var rig = MatchRig.Start("Alice", "Bob", "Carol");
		// Starting a round assigns the murderer and innocent roles used below.
		rig.StartRound();
		var murderer = rig.Murderer;
		var (victim, witness) = (rig.Innocents.First(), rig.Innocents.Last());
		var target = MatchTests.ServerPosition(rig, victim);
		// MoveToward pulls the victim's position 1.5 m toward the murderer, so the murderer stops
		// 1.5 m away, facing the victim.
		MatchTests.WalkTo(rig, murderer, target.MoveToward(MatchTests.ServerPosition(rig, murderer), 1.5f), target);
		murderer.Send(new KillRequestPacket { TargetPeerId = victim.PeerId });
		BodyCorpseObject? corpse = null;
		// The corpse is assigned inside the wait; it is taken from the witness's world, and only
		// bodies with a positive BodyId count.
		rig.Until(() => (corpse = witness.Match.World!.FindChildren("*", "", true, false).OfType<BodyCorpseObject>().FirstOrDefault(b => b.BodyId > 0)) is not null);

		// The witness stands a metre from the body's head end and looks down at its chest.
		var chest = corpse!.ToGlobal(new Vector3(0, 0.15f, 0.5f));
		// The witness stands one basis length back along the corpse's local Z axis.
		var stand = corpse.GlobalPosition - corpse.GlobalBasis.Z;
		// The witness faces the chest at its own height; the pitch is set separately below.
		MatchTests.WalkTo(rig, witness, stand, chest with { Y = stand.Y });
		var pawn = LocalPawn(witness);
		var down = chest - pawn.Camera.GlobalPosition;
		// Only the pitch is set: atan2 of the drop over the horizontal distance. For example, down
		// = (0, -1, 1) gives -45 degrees, and a negative X rotation tilts the view down.
		pawn.Camera.Rotation = new Vector3(Mathf.Atan2(down.Y, new Vector2(down.X, down.Z).Length()), 0, 0);
		rig.Until(() => ReferenceEquals(pawn.Interactor.HoveredTarget, corpse));
		Press(witness);
		Press(witness, false);
		rig.Until(() => witness.Match.ActionFeedback.LastResult is not null);
		// The inspection has to succeed for a living player who is not the murderer.
		Assert.Equal(("body.inspect", true), (witness.Match.ActionFeedback.LastResult!.ActionId.Value, witness.Match.ActionFeedback.LastResult.Succeeded));
	}

	[Fact]
	public void Meeting_bell_rung_in_the_round_calls_a_meeting() {
		using var rig = MatchRig.Start("Alice", "Bob");
		rig.StartRound();
		var alice = rig.Clients[0];
		var events = alice.Record<WorldObjectEventPacket>();
		// Alice turns her back to Bob so his pawn is never in her way.
		var away = LocalPawn(alice).GlobalPosition - LocalPawn(rig.Clients[1]).GlobalPosition;
		// With Forward = (-sin, 0, -cos), this yaw points along away. For example, away = (1, 0,
		// 0) gives atan2(-1, 0) = -90, and Forward(-90) = (1, 0, 0).
		float yaw = Mathf.RadToDeg(Mathf.Atan2(-away.X, -away.Z));
		PlaceLevel(rig, level => {
			var bell = new MeetingBellObject { Name = "Bell", ObjectId = "bell", Position = Spot(alice, yaw) };
			bell.AddChild(Box(0.4f));
			level.AddChild(bell);
		});

		Tap(rig, alice, yaw, Node<MeetingBellObject>(alice, "Bell"));
		rig.Until(() => events.Any(e => e.ObjectId == "bell" && e.EventKey == "ring"));
		// The meeting state has to reach Notice on every client.
		rig.Until(() => rig.Clients.All(c => c.Match.Rules.MeetingState == MeetingState.Notice));
	}

	[Fact]
	public void Hub_rejects_unknown_objects_wrong_kinds_wrong_phases_and_objects_out_of_view() {
		using var rig = MatchRig.Start("Alice");
		var alice = rig.Clients[0];
		var rejects = alice.Record<InteractRejectedPacket>();
		PlaceLevel(rig, level => {
			level.AddChild(Door("door", Spot(alice, 90)));
			// This keyhole has no anchors or camera; it is only used here to be refused.
			var keyhole = new KeyholePeekObject { Name = "Keyhole", ObjectId = "keyhole", Position = Spot(alice, 0), DoorPath = new("../Door") };
			keyhole.AddChild(Box(0.3f));
			level.AddChild(keyhole);
		});

		// Each expectation sends a raw begin packet and waits for a reject beyond the current
		// count, then checks the newest one.
		void Expect(string id, InteractionKind kind, InteractionRejectReason reason) {
			int before = rejects.Count;
			alice.Send(new InteractBeginPacket { ObjectId = id, Kind = (byte)kind });
			rig.Until(() => rejects.Count > before);
			Assert.Equal((id, reason), (rejects[^1].ObjectId, rejects[^1].Reason));
		}
		Expect("nothing", InteractionKind.Tap, InteractionRejectReason.UnknownObject);
		// The door takes only taps, so a hold is a kind mismatch.
		Expect("door", InteractionKind.Hold, InteractionRejectReason.KindMismatch);
		Expect("keyhole", InteractionKind.Tap, InteractionRejectReason.BlockedByPolicy); // Action only; the lobby is in Prepare
		// At yaw 180 the server's view ray points away from the door, so it misses.
		Look(rig, alice, 180, null);
		Expect("door", InteractionKind.Tap, InteractionRejectReason.RaycastMiss);
		// None of the rejected requests opened the door.
		Assert.False(Node<DoorObject>(rig.Server, "Door").IsOpen);
	}

	// --- A level as a level scene would hold it, built on every peer ---

	/// <summary>Adds the same level under the server's and each client's loaded world and registers it there.</summary>
	private static void PlaceLevel(MatchRig rig, Action<Node3D> build) {
		// The server comes first, then the clients; each one gets its own Level from the same
		// builder, so node names and ObjectIds match on every peer.
		foreach (var peer in rig.Clients.Prepend(rig.Server)) {
			var level = new Node3D { Name = "Level" };
			build(level);
			peer.Match.World!.AddChild(level);
			// Registration runs after the level is in the world, because RegisterFromScene is
			// given the whole world node.
			peer.Match.WorldObjects.RegisterFromScene(peer.Match.World);
		}
	}

	/// <summary>
	/// Paths are relative to Level, for example "Keyhole" or "LeaderSlot/Wax".
	/// </summary>
	private static T Node<T>(MatchRig.Peer peer, string path) where T : Node => peer.Match.World!.GetNode<T>("Level/" + path);

	/// <summary>A point level with the client's eyes, at the distance along the yaw (0 looks down -Z, 90 down -X).</summary>
	private static Vector3 Spot(MatchRig.Peer peer, float yawDegrees, float distance = 1.5f) =>
		LocalPawn(peer).Camera.GlobalPosition + Forward(yawDegrees) * distance;

	private static Vector3 Forward(float yawDegrees) {
		// 0 gives (0, 0, -1), 90 gives (-1, 0, 0) and 180 gives (0, 0, 1), the same direction a
		// pawn rotated to that yaw looks along.
		float yaw = Mathf.DegToRad(yawDegrees);
		return new Vector3(-Mathf.Sin(yaw), 0, -Mathf.Cos(yaw));
	}

	/// <summary>
	/// A cube of the given edge length, centred on its parent, which serves as the object's hover
	/// shape.
	/// </summary>
	private static CollisionShape3D Box(float size) =>
		new() { Name = "Shape", Shape = new BoxShape3D { Size = new Vector3(size, size, size) } };

	/// <summary>A door swinging on its own origin, with its blocking collision and interaction area.</summary>
	private static DoorObject Door(string id, Vector3 at) {
		var door = new DoorObject { Name = "Door", ObjectId = id, Position = at };
		// The blocking box is 0.2 m thick, and the interaction area's box is 0.3 m, so it encloses
		// it.
		door.AddChild(new CollisionShape3D { Name = "Collision", Shape = new BoxShape3D { Size = new Vector3(0.2f, 2f, 1f) } });
		var area = new Area3D { Name = "InteractionArea" };
		area.AddChild(new CollisionShape3D { Name = "Shape", Shape = new BoxShape3D { Size = new Vector3(0.3f, 2f, 1f) } });
		door.AddChild(area);
		return door;
	}

	private static MapSlotObject MapSlot(string name, string mapId, Vector3 at) {
		// The ObjectId equals the node name; WaxNodePath is resolved from the slot, whose Wax
		// child is added below.
		var slot = new MapSlotObject { Name = name, ObjectId = name, MapId = mapId, Position = at, WaxNodePath = new("Wax") };
		slot.AddChild(Box(0.3f));
		slot.AddChild(new Node3D { Name = "Wax" });
		return slot;
	}

	/// <summary>A level's lockable object: the server object owns the lock.</summary>
	private partial class TestLockable : WorldObjectNode, ILockableSceneRoot {
		/// <summary>
		/// The scene node always reports unlocked; the lock state lives in the server object.
		/// </summary>
		public bool IsLocked => false;
		/// <summary>
		/// The server object takes the effective id and the global position at creation time.
		/// </summary>
		public override IServerWorldObject CreateServerObject() => new Server(EffectiveObjectId, GlobalPosition);

		public sealed class Server(string id, Vector3 position) : IServerWorldObject, ILockableOwner {
			public string Id { get; } = id;
			public Vector3 Position { get; } = position;
			/// <summary>
			/// The lock starts unlocked, so the first latch tap locks it.
			/// </summary>
			public LockableState Lockable { get; } = new(false);
			public IPacket BuildStatePacket() => null!;
		}
	}

	// --- Driving a client as its player would ---

	private static PlayerPawn LocalPawn(MatchRig.Peer peer) =>
		peer.Viewport.FindChildren("*", nameof(PlayerPawn), true, false).OfType<PlayerPawn>().Single(p => p.IsLocalAuthority);

	/// <summary>Puts the server and the clients in Action without a round (the lobby stays loaded).</summary>
	private static void EnterAction(MatchRig rig) {
		// Only the server changes phase; the clients follow through replication.
		rig.Server.Match.PhaseMachine.TransitionTo(MatchPhase.Action);
		rig.Until(() => rig.Clients.All(c => c.Match.PhaseMachine.Current.Id == MatchPhase.Action));
	}

	/// <summary>Turns the client's pawn to the yaw, level, and waits until its interactor hovers the
	/// target (null: nothing) and the server holds the new view.</summary>
	private static void Look(MatchRig rig, MatchRig.Peer peer, float yawDegrees, Node? target) {
		var pawn = LocalPawn(peer);
		// The yaw goes on the pawn body and the camera pitch is reset, so the view is level.
		pawn.Rotation = new Vector3(0, Mathf.DegToRad(yawDegrees), 0);
		pawn.Camera.Rotation = Vector3.Zero;
		// The wait ends only once the hover matches and the server's view direction is within
		// about 2.6 degrees of the intended yaw (a dot product above 0.999).
		rig.Until(() => ReferenceEquals(pawn.Interactor.HoveredTarget, target)
			&& rig.Server.Match.Transforms.TryGetServerViewRay(peer.PeerId, out _, out var forward)
			&& forward.Dot(Forward(yawDegrees)) > 0.999f);
	}

	/// <summary>The interact key, pressed or released, as the client's viewport receives it.</summary>
	private static void Press(MatchRig.Peer peer, bool pressed = true) =>
		peer.Viewport.PushInput(new InputEventAction { Action = "player_interact", Pressed = pressed });

	/// <summary>
	/// A tap looks first, so the server already holds the view before the press.
	/// </summary>
	private static void Tap(MatchRig rig, MatchRig.Peer peer, float yawDegrees, Node target) {
		Look(rig, peer, yawDegrees, target);
		// Press and release are pushed back to back, with no steps between them, which the client
		// treats as a tap.
		Press(peer);
		Press(peer, false);
	}
}
