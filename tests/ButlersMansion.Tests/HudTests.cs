/*
 * Plays scenes through their real UI nodes: the match HUD across a full round, the pawn HUD's
 * prompts, hold bar and radial wheel, the wardrobe drawer, the ESC menu and the game-info overlay.
 * Buttons are pressed by emitting their "pressed" signal, and keys are pushed as input events into
 * a peer's viewport, so the same handlers run as in play. Text and Shown read labels and
 * visibility by node path, and SentToServer records packets the server receives from the moment it
 * is called. The round test calls server rules directly where the server's tick would otherwise
 * time a step.
 */
using ButlersMansion.Core.DebugConsole;
using ButlersMansion.Game.Controls;
using ButlersMansion.Game.Pawn;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Game.World.Props.Wardrobe;
using ButlersMansion.Host;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Roles;
using ButlersMansion.Match.Scenes;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.UI.Match;
using Godot;

namespace ButlersMansion.Tests;

/// <summary>
/// Each test starts its own rig or host, so no HUD state is carried over between tests.
/// </summary>
public class HudTests {
	/// <summary>
	/// Node path prefixes inside the match HUD, one per view and the round banner; node names are
	/// appended to them.
	/// </summary>
	private const string Prepare = "Root/Views/PrepareView/Center/";
	private const string Reveal = "Root/Views/RoleRevealView/Center/";
	private const string Action = "Root/Views/ActionView/";
	private const string Result = "Root/Views/ResultView/Center/";
	private const string Banner = "Root/RoundBanner/Panel/Margin/Content/";

	[Fact]
	public void A_client_follows_the_round_in_the_scene_hud_and_votes_out_the_murderer_from_the_esc_menu() {
		using var rig = MatchRig.Start("Alice");
		var alice = rig.Clients[0];
		Assert.Equal("Player: Alice", Text(Hud(alice), "Root/TopLeft/PlayerNameLabel"));
		Assert.Equal("Phase: Prepare", Text(Hud(alice), "Root/TopLeft/PhaseLabel"));
		// A single client is below the two players needed.
		Assert.Equal("Waiting for players (1/2)", Text(Hud(alice), Prepare + "StatusLabel"));
		Assert.True(Shown(alice.Match.Ui, "PawnHud/Root"));
		// Marking Alice as speaking shows the voice label with her name, and it hides again once
		// she stops being marked.
		alice.Match.Voice.MarkLocalSpeaking();
		rig.Until(() => Shown(Hud(alice), "Root/TopLeft/VoiceLabel"));
		Assert.Equal("Speaking: Alice", Text(Hud(alice), "Root/TopLeft/VoiceLabel"));
		rig.Until(() => !Shown(Hud(alice), "Root/TopLeft/VoiceLabel"));

		var bob = rig.Join("Bob");
		rig.Join("Carol");
		rig.Until(() => Text(Hud(bob), Prepare + "StatusLabel") == "Waiting for everyone to ready up" && Roster(Hud(bob)).Length == 3);
		Assert.Equal(new[] { "Alice *", "Bob (you)", "Carol" }, Roster(Hud(bob)));
		Assert.True(Shown(Hud(alice), "Root/Buttons/ResetButton"));
		Assert.False(Shown(Hud(bob), "Root/Buttons/ResetButton"));

		// Ready up, cancel, then everyone ready; the mansion of this round holds one chore.
		Press(Hud(bob), Prepare + "ReadyButton");
		rig.Until(() => Text(Hud(bob), Prepare + "ReadyButton") == "Cancel Ready");
		Assert.True(rig.Server.Match.Players.Find(bob.PeerId)!.IsReady);
		Assert.Contains("Bob ready (you)", Roster(Hud(bob)));
		Press(Hud(bob), Prepare + "ReadyButton");
		rig.Until(() => Text(Hud(bob), Prepare + "ReadyButton") == "Ready up");
		Assert.False(rig.Server.Match.Players.Find(bob.PeerId)!.IsReady);
		// Set after Bob cancels and before everyone readies, so the round loads the mansion with
		// one chore.
		foreach (var peer in rig.Clients.Append(rig.Server)) peer.Match.WorldSceneOverride = GD.Load<PackedScene>(LevelWithChore);
		foreach (var c in rig.Clients) Press(Hud(c), Prepare + "ReadyButton");

		rig.Until(() => rig.Clients.All(c => c.Match.PhaseMachine.Current.Id == MatchPhase.RoleReveal
			&& c.Match.SceneDirector.CurrentSceneId == MatchSceneId.Mansion && c.Match.Players.MyRole != Role.Unassigned), 40);
		foreach (var c in rig.Clients) {
			Assert.Equal("Phase: RoleReveal", Text(Hud(c), "Root/TopLeft/PhaseLabel"));
			Assert.Equal(c.Match.Players.MyRole == Role.Murderer ? "You are: the Murderer" : "You are: Innocent", Text(Hud(c), Reveal + "RoleLabel"));
			// Only the leader's HUD shows the button that ends the reveal.
			Assert.Equal(c == rig.Leader, Shown(Hud(c), Reveal + "BeginActionButton"));
			Assert.False(Shown(Hud(c), Prepare + "ReadyButton"));
			Assert.False(Shown(c.Match.Ui, "PawnHud/Root"));
		}
		Press(Hud(rig.Leader), Reveal + "BeginActionButton");
		rig.Until(() => rig.Clients.All(c => c.Match.PhaseMachine.Current.Id == MatchPhase.Action));
		rig.Step(5);

		var murderer = rig.Murderer;
		var innocent = rig.Innocents.First();
		Assert.True(Shown(innocent.Match.Ui, "PawnHud/Root"));
		Assert.Equal("Role: Murderer", Text(Hud(murderer), Action + "Center/RoleLabel"));
		Assert.Equal("Kill: ready", Text(Hud(murderer), Action + "Center/StateLabel"));
		// The murderer has no chores, so the chores panel stays hidden for them.
		Assert.False(Shown(Hud(murderer), Action + "ChoresPanel"));
		Assert.Equal("Role: Innocent", Text(Hud(innocent), Action + "Center/RoleLabel"));
		Assert.Equal("Stay alive", Text(Hud(innocent), Action + "Center/StateLabel"));
		rig.Until(() => Shown(Hud(innocent), Action + "ChoresPanel"));
		Assert.Equal(new[] { "[ ] Fix the pipe" }, Labels(Hud(innocent).GetNode(Action + "ChoresPanel/Margin/Content/List")));

		// The innocent opens the ESC menu, looks at both tabs and rings for a meeting.
		var menu = EscMenu(innocent);
		PressKey(innocent, Key.Escape);
		Assert.True(menu.Visible);
		// The status text reads as "Phase", "Meeting", "Role" and "Alive" lines joined with
		// newlines.
		Assert.Equal("Phase: Action\nMeeting: none\nRole: Innocent\nAlive: True", Text(menu, "%StatusLabel"));
		Press(menu, "%SettingsButton");
		Assert.True(menu.GetNode<Control>("%SettingsView").Visible);
		Assert.False(menu.GetNode<Control>("%MatchView").Visible);
		Press(menu, "%MatchButton");
		Assert.True(menu.GetNode<Control>("%MatchView").Visible);
		// Ringing the bell closes the menu and shows a "Meeting Called" banner on every client,
		// counting down from 10s.
		Press(menu, "%BellButton");
		Assert.False(menu.Visible);
		rig.Until(() => rig.Clients.All(c => Shown(Hud(c), "Root/RoundBanner")));
		Assert.Equal("Meeting Called", Text(Hud(murderer), Banner + "TitleLabel"));
		Assert.Equal("10s", Text(Hud(murderer), Banner + "CountdownLabel"));

		// The server opens the vote as its tick would after the notice; each votes from its ESC menu.
		rig.Server.Match.Rules.ServerBeginVote();
		rig.Until(() => rig.Clients.All(c => Text(Hud(c), Banner + "TitleLabel") == "Voting Open"));
		foreach (var c in rig.Clients) {
			PressKey(c, Key.Escape);
			var options = EscMenu(c).GetNode("%VoteOptions").GetChildren().Cast<Button>().ToArray();
			// The vote options are the other players in client order, followed by Skip.
			Assert.Equal(rig.Clients.Where(o => o != c).Select(o => o.Name).Append("Skip"), options.Select(b => b.Text));
			Assert.Matches(@"^Vote \(\d+s\) - yours: not cast$", Text(EscMenu(c), "%VoteLabel"));
			// The murderer votes Skip and each innocent votes for the murderer.
			options.Single(b => b.Text == (c == murderer ? "Skip" : murderer.Name)).EmitSignal("pressed");
		}
		// The ledger has one line per voter once all three votes are in, ordered by voter name as
		// checked below.
		rig.Until(() => Text(EscMenu(innocent), "%VoteLedgerLabel").Split('\n').Length == 3);
		Assert.EndsWith("- yours: " + murderer.Name, Text(EscMenu(innocent), "%VoteLabel"));
		Assert.Equal(rig.Clients.OrderBy(c => c.Name).Select(c => c.Name + " -> " + (c == murderer ? "Skip" : murderer.Name)),
			Text(EscMenu(innocent), "%VoteLedgerLabel").Split('\n'));

		// The server resolves the vote as its tick would: the murderer is ejected, the innocents win.
		rig.Server.Match.Rules.ServerResolveVote();
		rig.Until(() => rig.Clients.All(c => c.Match.PhaseMachine.Current.Id == MatchPhase.Result));
		rig.Step(5);
		Assert.Equal("Innocents Win", Text(Hud(innocent), Result + "TitleLabel"));
		Assert.Equal(murderer.Name + " was ejected. Role: Murderer.\nInnocents win.", Text(Hud(innocent), Result + "StatusLabel"));
		// The ejected murderer's state label starts with the death notice.
		Assert.StartsWith("You are dead\n", Text(Hud(murderer), Action + "Center/StateLabel"));
		foreach (var c in rig.Clients) {
			Assert.False(Shown(c.Match.Ui, "PawnHud/Root"));
			var outcome = c.Match.Ui.GetNode<CanvasLayer>("RoundOutcomeCinematic");
			Assert.True(outcome.Visible);
			Assert.Equal("Innocents Win", Text(outcome, "Root/Center/Stack/Title"));
			// The cinematic shows Victory to the winning side and Defeat to the murderer.
			Assert.Equal(c == murderer ? "Defeat" : "Victory", Text(outcome, "Root/Center/Stack/Subtitle"));
			Assert.True(outcome.GetNode<Label>("Root/Center/Stack/Flavor").Visible);
		}

		// The leader's Reset asks for Prepare; back there the outcome overlay goes away.
		var resets = SentToServer<ResetToPrepareRequestPacket>(rig);
		Press(Hud(rig.Leader), "Root/Buttons/ResetButton");
		rig.Until(() => resets.Count == 1);
		Assert.Equal(rig.Leader.PeerId, resets[0].Peer);
		// Back in Prepare, the outcome cinematic is hidden again.
		rig.Until(() => !innocent.Match.Ui.GetNode<CanvasLayer>("RoundOutcomeCinematic").Visible);
	}

	[Fact]
	public void The_pawn_hud_prompts_holds_opens_the_radial_wheel_and_offers_the_kill_for_what_the_pawn_looks_at() {
		// Ensures the default game input actions exist before the rig starts, since the test
		// presses E and 2.
		GameInputActions.EnsureDefaults();
		using var rig = MatchRig.Start("Alice", "Bob");
		rig.StartRound();
		var innocent = rig.Innocents.Single();
		var pawnHud = innocent.Match.Ui.GetNode<CanvasLayer>("PawnHud");
		var pawn = innocent.Match.Ui.StateStore!.TrackedPawn!;
		Assert.True(Shown(pawnHud, "Root"));
		Assert.Equal("+", Text(pawnHud, "Root/CrosshairAnchor/CrosshairLabel"));
		Assert.False(Shown(pawnHud, "Root/PromptStack/InteractPromptLabel"));

		var cupboard = new Cupboard { Descriptor = InteractionDescriptor.Tap("Open") };
		cupboard.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(0.5f, 0.5f, 0.5f) } });
		innocent.Match.World!.AddChild(cupboard);
		// Puts the cupboard 1.2 units along the camera's -Z axis, which is its forward direction
		// in Godot, so the pawn looks straight at it.
		cupboard.GlobalPosition = pawn.Camera.GlobalPosition - pawn.Camera.GlobalBasis.Z * 1.2f;
		const string prompt = "Root/PromptStack/InteractPromptLabel";
		rig.Until(() => Shown(pawnHud, prompt) && Text(pawnHud, prompt) == "E - Open");
		Assert.False(Shown(pawnHud, "Root/PromptStack/HoldProgress"));

		// A hold: the prompt says so, pressing E fills the bar, releasing ends it.
		cupboard.Descriptor = InteractionDescriptor.Hold("Force", 2f);
		rig.Until(() => Text(pawnHud, prompt) == "Hold E - Force");
		PressKey(innocent, Key.E);
		rig.Step(20);
		Assert.Equal("Force...", Text(pawnHud, prompt));
		Assert.True(Shown(pawnHud, "Root/PromptStack/HoldProgress"));
		// Twenty steps into a two-second hold leave the bar between 5 % and 50 %.
		Assert.InRange(pawnHud.GetNode<ProgressBar>("Root/PromptStack/HoldProgress").Value, 0.05, 0.5);
		PressKey(innocent, Key.E, pressed: false);
		rig.Step(2);
		Assert.Equal("Hold E - Force", Text(pawnHud, prompt));
		Assert.False(Shown(pawnHud, "Root/PromptStack/HoldProgress"));

		// A menu: E opens the wheel, with its sound; 2 picks the second entry, with its sound.
		cupboard.Menu = new InteractionMenu("Cupboard", new[] {
			new InteractionMenuEntry("knock", InteractionDescriptor.Tap("Knock")),
			new InteractionMenuEntry("peek", InteractionDescriptor.Tap("Peek")) });
		rig.Until(() => Text(pawnHud, prompt) == "E - Cupboard");
		// Begin packets are recorded from here on, so only the menu's pick is counted.
		var begins = SentToServer<InteractBeginPacket>(rig);
		PressKey(innocent, Key.E);
		rig.Step(2);
		const string wheel = "Root/InteractionRadialMenu";
		Assert.True(Shown(pawnHud, wheel));
		Assert.Equal(new[] { "1 Knock", "2 Peek" }, new[] { Text(pawnHud, wheel + "/RadialEntry1"), Text(pawnHud, wheel + "/RadialEntry2") });
		Assert.Equal("Cupboard", Text(pawnHud, wheel + "/Title"));
		Assert.Equal("Cancel", Text(pawnHud, wheel + "/Cancel"));
		// Opening the wheel adds a "UiSfxTab" node under the pawn HUD, and picking an entry adds
		// "UiSfxSelect".
		Assert.NotNull(pawnHud.GetNodeOrNull("UiSfxTab"));
		PressKey(innocent, Key.Key2);
		rig.Step(2);
		Assert.False(Shown(pawnHud, wheel));
		Assert.NotNull(pawnHud.GetNodeOrNull("UiSfxSelect"));
		rig.Until(() => begins.Count == 1);
		// The begin packet names the cupboard and the id of the second entry, "peek".
		Assert.Equal((innocent.PeerId, "cupboard", "peek"), (begins[0].Peer, begins[0].Packet.ObjectId, begins[0].Packet.ActionId));

		// The placement obscurer follows the pawn.
		pawn.SetPlacementViewObscured(true);
		rig.Step();
		Assert.True(Shown(pawnHud, "Root/PlacementViewObscurer"));
		pawn.SetPlacementViewObscured(false);
		rig.Step();
		Assert.False(Shown(pawnHud, "Root/PlacementViewObscurer"));

		// The murderer looking at the innocent is offered the kill.
		var murderer = rig.Murderer;
		var killer = murderer.Match.Ui.StateStore!.TrackedPawn!;
		var victim = murderer.Match.World!.GetNode("PawnRoot").GetChildren().OfType<PlayerPawn>().Single(p => p != killer);
		// Just behind the victim, eyes at its chest.
		killer.GlobalPosition = victim.GlobalPosition + killer.GlobalBasis.Z * 1.2f + Vector3.Down * 0.3f;
		var murdererHud = murderer.Match.Ui.GetNode<CanvasLayer>("PawnHud");
		// The prompt uses the murderer's F binding and names the innocent.
		rig.Until(() => Shown(murdererHud, prompt) && Text(murdererHud, prompt) == "F - Kill " + innocent.Name);
	}

	[Fact]
	public void In_the_wardrobe_the_drawer_dresses_the_player_previews_animations_and_lets_them_out() {
		GameInputActions.EnsureDefaults();
		using var rig = MatchRig.Start("Alice");
		var alice = rig.Clients[0];
		var pawn = alice.Match.Ui.StateStore!.TrackedPawn!;
		// Idle and Wave clips are added to the pawn's default library, so the preview can list and
		// play them.
		var clips = new AnimationLibrary();
		clips.AddAnimation("Idle", new Animation());
		clips.AddAnimation("Wave", new Animation());
		pawn.GetNode<AnimationPlayer>("AnimationPlayer").AddAnimationLibrary("", clips);
		// The wardrobe is added on the server and on Alice's client and registered on each, giving
		// both the id "wardrobe".
		foreach (var peer in new[] { rig.Server, alice }) {
			peer.Match.World!.AddChild(new WardrobeObject { Name = "Wardrobe", ObjectId = "wardrobe" });
			peer.Match.WorldObjects.RegisterFromScene(peer.Match.World);
		}
		var wardrobe = (ServerWardrobe)rig.Server.Match.WorldObjects.ServerObjectsView["wardrobe"];
		var drawer = alice.Match.Ui.GetNode<CanvasLayer>("WardrobeHudView");
		var preview = alice.Match.Ui.GetNode<CanvasLayer>("AnimationPreviewHudView");
		Assert.False(drawer.Visible);

		wardrobe.OnTap(alice.PeerId, rig.Server.Match.WorldObjects);
		rig.Until(() => drawer.Visible && preview.Visible);
		Assert.Equal(Input.MouseModeEnum.Visible, Input.MouseMode);
		// Picks whichever shirt Alice is not wearing, so the click must change it.
		string other = alice.Match.Wardrobe.GetGarmentId(alice.PeerId, "shirt") == "none" ? "ape_shirt" : "none";
		var card = drawer.FindChild("Card_" + other, owned: false)!;
		// A left press on the card's gui_input acts as a click, and the server's wardrobe then
		// records the new shirt.
		card.EmitSignal("gui_input", new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
		rig.Until(() => rig.Server.Match.Wardrobe.GetGarmentId(alice.PeerId, "shirt") == other);

		preview.FindChild("Anim_Wave", owned: false)!.EmitSignal("pressed");
		rig.Step();
		Assert.Equal("Wave", pawn.GetNode<AnimationPlayer>("AnimationPlayer").CurrentAnimation);

		Press(drawer, "Root/Panel/Margin/Stack/Footer/Done");
		rig.Until(() => !drawer.Visible && !preview.Visible);
		// Zero means no one is in the wardrobe after Done.
		Assert.Equal(0, wardrobe.OccupantPeerId);

		// Back in after the re-entry cooldown; Escape lets the player out and leaves the ESC menu shut.
		rig.Until(() => wardrobe.ServerTryEnterOccupancy(alice.PeerId, rig.Server.Match.WorldObjects).Succeeded);
		rig.Until(() => drawer.Visible);
		PressKey(alice, Key.Escape);
		rig.Until(() => !drawer.Visible);
		Assert.False(EscMenu(alice).Visible);
	}

	[Fact]
	public void The_esc_menu_resumes_resets_for_the_leader_and_quits_and_both_leave_buttons_end_the_session() {
		using var rig = MatchRig.Start("Alice", "Bob");
		var (alice, bob) = (rig.Clients[0], rig.Clients[1]);
		var menu = EscMenu(alice);
		PressKey(alice, Key.Escape);
		Assert.True(menu.Visible);
		Press(menu, "%ResumeButton");
		Assert.False(menu.Visible);

		// Only the leader's ESC menu shows Reset.
		Assert.True(menu.GetNode<Control>("%ResetButton").Visible);
		Assert.False(EscMenu(bob).GetNode<Control>("%ResetButton").Visible);
		var resets = SentToServer<ResetToPrepareRequestPacket>(rig);
		Press(menu, "%ResetButton");
		rig.Until(() => resets.Count == 1);
		Assert.Equal(alice.PeerId, resets[0].Peer);

		Press(menu, "%QuitButton");
		// Quit asks the rig's tree to quit.
		Assert.True(rig.Tree.QuitRequested);

		// Alice leaves through the HUD and Bob through the ESC menu; after that the server has no
		// players and both sessions are freed.
		Press(Hud(alice), "Root/Buttons/LeaveButton");
		Press(EscMenu(bob), "%LeaveButton");
		rig.Until(() => rig.Server.Match.Players.Players.Count == 0);
		Assert.False(GodotObject.IsInstanceValid(alice.Session) || GodotObject.IsInstanceValid(bob.Session));
	}

	[Fact]
	public void The_game_info_overlay_of_a_client_shows_its_rows_in_the_corner_the_console_sets() {
		TestSetup.NewTree();
		// Uses a bare host instead of a match rig, so the overlay shows a client that is not
		// connected.
		var host = GameHost.Start(new[] { "--no-steam" }, TestSetup.ProjectDir);
		try {
			host.Tree.StepFrames(2);
			var overlay = host.Tree.Root.GetNode<CanvasLayer>("AppRoot/GameInfoOverlay");
			var panel = overlay.GetNode<PanelContainer>("%Panel");
			Assert.False(panel.Visible);

			ConsoleService.Instance.SubmitLocalCommand("game_info 1");
			host.Tree.StepFrames(2);
			Assert.True(panel.Visible);
			var rows = overlay.GetNode("%Rows").GetChildren().Cast<Label>().ToArray();
			// Rows alternate between name and value labels, so the even indices give the names in
			// order.
			Assert.Equal(new[] { "FPS", "PING", "SPD", "LOSS", "THR", "IN", "OUT", "NET" }, rows.Where((_, i) => i % 2 == 0).Select(l => l.Text));
			// The last row is the NET value, which reads "Offline" without a session.
			Assert.Equal("Offline", rows[^1].Text);

			ConsoleService.Instance.SubmitLocalCommand("game_info_corner bottom_left");
			host.Tree.StepFrames(2);
			var size = panel.GetCombinedMinimumSize();
			Assert.Equal((0f, 1f), (panel.AnchorLeft, panel.AnchorTop));
			// Anchored at the bottom-left with an 8-pixel margin, the panel spans 8 to 8 + width
			// and -8 - height to -8.
			Assert.Equal((8f, -8f - size.Y, 8f + size.X, -8f), (panel.OffsetLeft, panel.OffsetTop, panel.OffsetRight, panel.OffsetBottom));
		} finally {
			host.Shutdown();
		}
	}

	/// <summary>Something in the level the local pawn can look at; the test sets what it offers.</summary>
	private sealed partial class Cupboard : StaticBody3D, IClientInteractableActionMenu {
		/// <summary>
		/// Tests change these between steps to make the cupboard offer a tap, a hold or a menu.
		/// </summary>
		public InteractionDescriptor? Descriptor { get; set; }
		public InteractionMenu? Menu { get; set; }
		public string EffectiveObjectId => "cupboard";
		public InteractionDescriptor? GetClientDescriptor(in InteractionContext ctx) => Descriptor;
		public InteractionMenu? GetClientActionMenu(in InteractionContext ctx) => Menu;
	}

	private const string LevelWithChore = "res://tests/ButlersMansion.Tests/Data/Hud/mansion_with_chore.tscn";

	/// <summary>
	/// The match HUD is the node "UI" under the peer's world.
	/// </summary>
	private static MatchHud Hud(MatchRig.Peer peer) => peer.Match.World!.GetNode<MatchHud>("UI");

	private static EscMenu EscMenu(MatchRig.Peer peer) => peer.Match.Ui.GetNode<EscMenu>("ConnectedSessionOverlay/EscMenu");

	/// <summary>
	/// Reads a Label's or a Button's text; any other node type throws, naming that type.
	/// </summary>
	private static string Text(Node root, string path) => root.GetNode(path) switch {
		Label label => label.Text,
		Button button => button.Text,
		var other => throw new InvalidOperationException(other.GetType().Name),
	};

	/// <summary>
	/// Visible in tree, so a hidden ancestor also counts as not shown.
	/// </summary>
	private static bool Shown(Node root, string path) => root.GetNode<CanvasItem>(path).IsVisibleInTree();

	private static void Press(Node root, string path) => root.GetNode<BaseButton>(path).EmitSignal("pressed");

	/// <summary>
	/// Sets both the physical and the logical keycode, so actions bound either way react to the
	/// event.
	/// </summary>
	private static void PressKey(MatchRig.Peer peer, Key key, bool pressed = true) =>
		peer.Viewport.PushInput(new InputEventKey { PhysicalKeycode = key, Keycode = key, Pressed = pressed });

	/// <summary>The texts of the labels a view lists (rows queued for freeing left out).</summary>
	private static string[] Labels(Node list) =>
		list.GetChildren().Where(n => !n.IsQueuedForDeletion()).Cast<Label>().Select(l => l.Text).ToArray();

	/// <summary>
	/// The prepare view's roster rows, skipping rows queued for freeing.
	/// </summary>
	private static string[] Roster(MatchHud hud) => Labels(hud.GetNode(Prepare + "Roster"));

	/// <summary>The packets of that type the server receives from now on, with their senders.</summary>
	private static List<(int Peer, T Packet)> SentToServer<T>(MatchRig rig) where T : class, IPacket {
		var sent = new List<(int, T)>();
		// The list itself owns the handler, and the sender's peer id is stored with each packet.
		rig.Server.Router.OnServer<T>(sent, (peer, packet) => sent.Add((peer, packet)));
		return sent;
	}
}
