/*
 * Starts the real client through GameHost on a fresh tree and drives the main menu, settings, key
 * rebinding, console, toasts, chat and the scoreboard menu by parsing key events and focusing
 * buttons, then asserts on node texts and visibility. Tests that need a server start one inside
 * the same tree with MatchRig.ServerIn and join it from the menu, so client and server advance
 * together. Each test shuts the host down in a finally block. All but the Steam test pass
 * --no-steam; that one starts without arguments and checks how the menu looks when Steam is
 * unavailable.
 */
using ButlersMansion.App;
using ButlersMansion.Core.Input;
using ButlersMansion.Core.Settings;
using ButlersMansion.Host;
using ButlersMansion.Network.Protocol;
using ButlersMansion.UI.Chat;
using ButlersMansion.UI.Connected;
using ButlersMansion.UI.DebugConsole;
using ButlersMansion.UI.MainMenu;
using ButlersMansion.UI.Settings;
using ButlersMansion.UI.Steam;
using ButlersMansion.UI.Toasts;
using Godot;

namespace ButlersMansion.Tests;

/// <summary>
/// The menus, settings, console, toasts, chat and server tab menu driven from the client start
/// (not headless, so AppRoot shows the main menu and adds the console overlay) with keys and
/// presses.
/// </summary>
public class MenuTests {
	/// <summary>
	/// The view paths are relative to the MainMenu node.
	/// </summary>
	private const string Home = "MenuCenter/MenuPanel/Margin/HomeView";
	private const string Screens = "ContentCenter/ContentPanel/Margin/Screens";
	private const string Multiplayer = Screens + "/MultiplayerView";

	/// <summary>
	/// Builds a fresh tree for each host, then runs one frame so the start-up nodes exist before a
	/// test reads them.
	/// </summary>
	private static GameHost StartClient(params string[] args) {
		TestSetup.NewTree(args);
		var host = GameHost.Start(args, TestSetup.ProjectDir);
		host.Tree.StepFrames(1);
		return host;
	}

	private static AppRoot App(GameHost host) => host.Tree.Root.GetNode<AppRoot>("AppRoot");

	/// <summary>
	/// A menu queued for deletion can still sit in the tree, so it is skipped; null means the menu
	/// has given way to the match.
	/// </summary>
	private static MainMenu? Menu(GameHost host) =>
		App(host).GetChildren().OfType<MainMenu>().SingleOrDefault(m => !m.IsQueuedForDeletion());

	/// <summary>
	/// Searches every descendant by name, including nodes that have no owner.
	/// </summary>
	private static T Find<T>(Node root, string name) where T : Node => (T)root.FindChild(name, true, false)!;

	/// <summary>
	/// Lists every descendant depth first, each child before its own children.
	/// </summary>
	private static IEnumerable<Node> Descendants(Node node) =>
		node.GetChildren().SelectMany(child => Descendants(child).Prepend(child));

	/// <summary>
	/// Sends a press and then a release so the key counts as one tap; unicode carries the typed
	/// character.
	/// </summary>
	private static void Key(Key key, char unicode = '\0') {
		Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true, Unicode = unicode });
		Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = false, Unicode = unicode });
	}

	/// <summary>Focus and Enter, as a keyboard player presses a button.</summary>
	private static void Press(BaseButton button) {
		button.GrabFocus();
		Key(Godot.Key.Enter);
	}

	/// <summary>Types into the field with focus, one key event per character.</summary>
	private static void Type(LineEdit field, string text) {
		field.GrabFocus();
		// Cleared first so the field ends up holding only the typed text.
		field.Text = string.Empty;
		// Key.None with a unicode character makes each event type that character.
		foreach (char c in text) Key(Godot.Key.None, c);
	}

	/// <summary>Opens the Direct Connect tab and fills in the name and port.</summary>
	private static (LineEdit Name, Button Join, Label Error) FillDirectConnect(MainMenu menu, string name, int port) {
		Press(menu.GetNode<Button>($"{Home}/MultiplayerButton"));
		// Tab index 1 is Direct Connect.
		Find<TabContainer>(menu, "ConnectionTabs").CurrentTab = 1;
		var nameInput = Find<LineEdit>(menu, "DisplayNameInput");
		Type(nameInput, name);
		Type(Find<LineEdit>(menu, "PortInput"), port.ToString());
		return (nameInput, Find<Button>(menu, "JoinButton"), menu.GetNode<Label>($"{Multiplayer}/ErrorLabel"));
	}

	/// <summary>Joins the rig's server from the main menu and waits until the menu gives way to the match.</summary>
	private static ButlersMansion.Match.Match JoinFromMenu(GameHost host, MatchRig rig, string name) {
		Press(FillDirectConnect(Menu(host)!, name, rig.Port).Join);
		host.Tree.StepUntil(() => Menu(host) is null);
		// Reads the joined match through the app's session registry.
		return ((ButlersMansion.Sessions.ISessionRegistry)App(host)).Current!.Match!;
	}

	/// <summary>
	/// Joins every label's text with "|" so a test can search them as one string.
	/// </summary>
	private static string Texts(Node node) =>
		string.Join("|", Descendants(node).OfType<Label>().Select(l => l.Text));

	[Fact]
	public void The_main_menu_joins_by_address_and_gives_way_to_the_match() {
		var host = StartClient("--no-steam");
		try {
			using var rig = MatchRig.ServerIn(host.Tree);
			var menu = Menu(host)!;
			// The content area stays hidden until a view is chosen.
			Assert.False(menu.GetNode<Control>("ContentCenter").Visible);
			var (name, join, error) = FillDirectConnect(menu, "   ", rig.Port);
			Assert.True(menu.GetNode<Control>(Multiplayer).Visible);
			Press(join);
			// A whitespace-only name is refused before any connection starts.
			Assert.Equal("Display name is required", error.Text);
			Type(name, "  Bob  ");
			// 65536 is one past the largest port number, so it is refused.
			Type(Find<LineEdit>(menu, "PortInput"), "65536");
			Press(join);
			Assert.Equal("Invalid port", error.Text);
			// Neither refusal left a join pending.
			Assert.False(App(host).IsJoinPending);

			Type(Find<LineEdit>(menu, "PortInput"), rig.Port.ToString());
			Press(join);
			// Once the join starts, the name field shows the trimmed name.
			Assert.Equal("Bob", name.Text);
			Assert.False(error.Visible);
			Assert.Equal($"Connecting to 127.0.0.1:{rig.Port}...", menu.GetNode<Label>($"{Multiplayer}/StatusLabel").Text);
			var cancel = menu.GetNode<Button>($"{Multiplayer}/CancelButton");
			// While connecting, Cancel shows and both Join and the name field are locked.
			Assert.True(cancel.Visible && join.Disabled && !name.Editable);
			Press(cancel);
			Assert.False(App(host).IsJoinPending);
			// Cancel unlocks the form and hides itself.
			Assert.False(cancel.Visible || join.Disabled);

			Press(join);
			host.Tree.StepUntil(() => Menu(host) is null);
			Assert.Equal("Bob", rig.Server.Match.Players.Players.Single().DisplayName);
		} finally {
			host.Shutdown();
		}
	}

	[Fact]
	public void A_join_the_server_refuses_returns_to_the_menu_with_its_reason() {
		var host = StartClient("--no-steam");
		try {
			using var rig = MatchRig.ServerIn(host.Tree, password: "secret");
			var menu = Menu(host)!;
			var (_, join, error) = FillDirectConnect(menu, "Bob", rig.Port);
			Press(join);
			// After the refused join ends, the same menu instance is still the one shown.
			host.Tree.StepUntil(() => !App(host).IsJoinPending);
			Assert.Same(menu, Menu(host));
			Assert.True(menu.GetNode<Control>(Multiplayer).Visible && error.Visible);
			Assert.Equal("Lobby password is incorrect", error.Text);
		} finally {
			host.Shutdown();
		}
	}

	[Fact]
	public void Each_settings_control_edits_and_saves_its_setting_and_Quit_quits() {
		var host = StartClient("--no-steam");
		try {
			var menu = Menu(host)!;
			Press(menu.GetNode<Button>($"{Home}/SettingsButton"));
			Assert.True(menu.GetNode<Control>($"{Screens}/SettingsView").Visible);
			var tabs = Find<TabContainer>(menu, "Tabs");
			// The stand-in's OptionButton has no popup: a pick is the selection plus its signal.
			void Choose(string option, int index) {
				var button = Find<OptionButton>(menu, option);
				// Select changes the selection without the signal, so emitting it is what runs the
				// settings handler.
				button.Select(index);
				button.EmitSignal("item_selected", index);
			}

			tabs.CurrentTab = 0;
			// The value label then reads "2.00x" for 0.004.
			Find<HSlider>(menu, "MouseSensitivitySlider").Value = 0.004;
			tabs.CurrentTab = 1;
			Find<HSlider>(menu, "MasterVolumeSlider").Value = 0.25;
			Find<HSlider>(menu, "MusicVolumeSlider").Value = 0.5;
			Find<HSlider>(menu, "SfxVolumeSlider").Value = 0.75;
			tabs.CurrentTab = 2;
			// The indexes map to the saved values asserted below: window mode 1 is Fullscreen,
			// resolution 2 is 1920x1080, vsync 0 is Disabled, frame rate 2 is 60, and corner 3 is
			// BottomRight.
			Choose("WindowModeOption", 1);
			Choose("ResolutionOption", 2);
			Choose("VSyncOption", 0);
			Choose("FrameRateOption", 2);
			tabs.CurrentTab = 3;
			var showInfo = Find<CheckBox>(menu, "ShowGameInfoCheckBox");
			// Kept because the press toggles the box, so the saved value is the opposite.
			bool shown = showInfo.ButtonPressed;
			Press(showInfo);
			Choose("GameInfoCornerOption", 3);

			Assert.Equal("25%", Find<Label>(menu, "MasterVolumeValueLabel").Text);
			Assert.Equal("2.00x", Find<Label>(menu, "MouseSensitivityValueLabel").Text);
			// Every change is already on disk, with no apply step, and matches the service's
			// current settings.
			Assert.Equal(Error.Ok, SettingsStore.Load(SettingsService.SettingsPath, out var saved));
			Assert.Equal(SettingsService.Instance!.Current, saved);
			Assert.Equal(0.004f, saved.Gameplay.MouseSensitivity, 4);
			Assert.Equal((0.25f, 0.5f, 0.75f), (saved.Audio.MasterVolume, saved.Audio.MusicVolume, saved.Audio.SfxVolume));
			Assert.Equal(WindowDisplayMode.Fullscreen, saved.Graphics.WindowMode);
			Assert.Equal(new Vector2I(1920, 1080), saved.Graphics.Resolution);
			Assert.Equal(VSyncSetting.Disabled, saved.Graphics.VSyncMode);
			Assert.Equal(60, saved.Graphics.FrameRateLimit);
			Assert.Equal(!shown, saved.Hud.ShowGameInfo);
			Assert.Equal(GameInfoCorner.BottomRight, saved.Hud.GameInfoCorner);

			// Pressing Settings again closes the content area.
			Press(menu.GetNode<Button>($"{Home}/SettingsButton"));
			Assert.False(menu.GetNode<Control>("ContentCenter").Visible);
			Press(menu.GetNode<Button>($"{Home}/QuitButton"));
			Assert.True(host.Tree.QuitRequested);
		} finally {
			host.Shutdown();
		}
	}

	[Fact]
	public void Key_rebinding_captures_cancels_unbinds_reassigns_and_resets() {
		var host = StartClient("--no-steam");
		try {
			// No scene hosts the section: the test builds the page's % nodes as a settings page would.
			var root = new Control { Name = "Keybindings" };
			foreach (var node in new Control[] { new VBoxContainer { Name = "BindingsList" }, new Label { Name = "BindingStatusLabel" }, new Button { Name = "ResetAllBindingsButton" } }) {
				root.AddChild(node);
				// Owner plus UniqueNameInOwner lets the section reach these nodes by unique name.
				node.Owner = root;
				node.UniqueNameInOwner = true;
			}
			host.Tree.Root.AddChild(root);
			var session = new SettingsEditSession(SettingsService.Instance!);
			var section = new KeybindingsSettingsSection(root);
			// Bind succeeds only once the named nodes are found; the calls after it wire the
			// section to the edit session, and Sync shows its current bindings.
			Assert.True(section.Bind());
			section.Attach(session);
			section.ConfigureControls();
			section.SubscribeUiEvents();
			section.SubscribeSettingsEvents(session);
			section.Sync(session);
			var chat = Find<Button>(root, "chat_open_BindingPrimaryButton");
			var scoreboard = Find<Button>(root, "player_scoreboard_BindingPrimaryButton");
			var status = root.GetNode<Label>("BindingStatusLabel");
			// The conflict dialog is a node the section adds under root.
			var dialog = root.GetNode<Control>("KeybindingsConflictDialog");
			void Capture(Key key) {
				Press(chat);
				Assert.Equal("...", chat.Text);
				// The captured key goes straight to section.Input instead of through global input.
				section.Input(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true });
			}

			// Defaults: T opens chat and Tab is the scoreboard's primary.
			Assert.Equal(("T", "Tab"), (chat.Text, scoreboard.Text));
			Capture(Godot.Key.Escape);
			Assert.Equal(("T", "Binding unchanged"), (chat.Text, status.Text));

			// Tab conflicts with the scoreboard, so a dialog asks instead of assigning.
			Capture(Godot.Key.Tab);
			Assert.True(dialog.Visible);
			Assert.StartsWith("Tab is already assigned to Scoreboard (Primary).", Find<Label>(dialog, "MessageLabel").Text);
			Press(Find<Button>(dialog, "CancelButton"));
			Assert.False(dialog.Visible);
			Assert.Equal(("T", "Tab", "Binding unchanged"), (chat.Text, scoreboard.Text, status.Text));
			Capture(Godot.Key.Tab);
			Press(Find<Button>(dialog, "ReassignButton"));
			// Reassigning gives chat the Tab key and hands the scoreboard chat's old key, T.
			Assert.Equal(("Tab", "T", "Reassigned from Scoreboard"), (chat.Text, scoreboard.Text, status.Text));

			Capture(Godot.Key.F8);
			Assert.Equal(("F8", "Binding updated"), (chat.Text, status.Text));
			// Backspace unbinds, storing InputBinding.None as the primary.
			Capture(Godot.Key.Backspace);
			Assert.Equal("Unbound", chat.Text);
			Assert.Equal(InputBinding.None, session.InputBindings.GetBindings("chat_open").Primary);

			Press(Find<Button>(root, "chat_open_ResetBindingButton"));
			Assert.Equal(("T", "Open chat reset"), (chat.Text, status.Text));
			Press(root.GetNode<Button>("ResetAllBindingsButton"));
			Assert.Equal(("T", "Tab", "Bindings reset"), (chat.Text, scoreboard.Text, status.Text));
			// After reset-all the session's bindings equal the defaults.
			Assert.Equal(InputBindingsSettings.Default, session.InputBindings);
		} finally {
			host.Shutdown();
		}
	}

	[Fact]
	public void The_console_overlay_opens_on_its_key_runs_a_line_and_recalls_it() {
		var host = StartClient("--no-steam");
		try {
			var overlay = App(host).GetNode<ConsoleOverlay>("ConsoleOverlay");
			Assert.False(overlay.IsOpen);
			// Quoteleft is the backtick key that toggles the overlay.
			Key(Godot.Key.Quoteleft);
			Assert.True(overlay.IsOpen);
			var input = Find<LineEdit>(overlay, "Input");
			Type(input, "echo hello there");
			Key(Godot.Key.Enter);
			// Enter runs the line and clears the input.
			Assert.Equal(string.Empty, input.Text);
			Assert.Contains("hello there", Find<RichTextLabel>(overlay, "Output").GetParsedText());

			// Up recalls the last line, and Down past the newest entry returns to an empty input.
			Key(Godot.Key.Up);
			Assert.Equal("echo hello there", input.Text);
			Key(Godot.Key.Down);
			Assert.Equal(string.Empty, input.Text);
			Key(Godot.Key.Escape);
			Assert.False(overlay.IsOpen);
		} finally {
			host.Shutdown();
		}
	}

	[Fact]
	public void Server_toasts_show_and_toasts_stack_per_position_until_they_expire() {
		var host = StartClient("--no-steam");
		try {
			using var rig = MatchRig.ServerIn(host.Tree);
			// Bob joins through the menu, then Ann joins through the rig so Bob receives a join
			// toast.
			JoinFromMenu(host, rig, "Bob");
			rig.Join("Ann");
			var toastRoot = ToastService.Instance!.GetNode<Control>("ToastRoot");
			host.Tree.StepUntil(() => Texts(toastRoot).Contains("Ann joined the lobby."));

			// Six one-second toasts stack at the default position and one goes top right.
			for (int i = 0; i < 6; i++) ToastService.Instance.Show($"Left {i}", "stacked", 1f);
			ToastService.Instance.Show("Right", "alone", 1f, ToastPosition.TopRight);
			host.Tree.StepFrames(1);
			Assert.Equal(6, toastRoot.GetChildCount());
			Assert.DoesNotContain("Ann joined", Texts(toastRoot));
			// 120 frames outlast every one-second toast, so all are removed.
			host.Tree.StepFrames(120);
			Assert.Equal(0, toastRoot.GetChildCount());
		} finally {
			host.Shutdown();
		}
	}

	[Fact]
	public void Chat_in_a_match_sends_typed_lines_and_shows_what_the_server_relays() {
		var host = StartClient("--no-steam");
		try {
			using var rig = MatchRig.ServerIn(host.Tree);
			// Ann joins first so the server has another player in the match.
			rig.Join("Ann");
			var match = JoinFromMenu(host, rig, "Bob");
			var chat = Find<ChatService>(match, "ChatService");
			var history = Find<RichTextLabel>(chat, "History");

			// Pressing T opens chat without leaving the 't' in the input.
			Key(Godot.Key.T, 't');
			Assert.True(chat.IsTyping);
			Assert.Equal(string.Empty, Find<LineEdit>(chat, "Input").Text);
			Type(Find<LineEdit>(chat, "Input"), "  good evening  ");
			Key(Godot.Key.Enter);
			Assert.False(chat.IsTyping);
			// The relayed line shows the trimmed text after the sender's name.
			host.Tree.StepUntil(() => history.GetParsedText().Contains("Bob: good evening"));

			var bob = rig.Server.Match.Players.Players.Single(p => p.DisplayName == "Bob").PeerId;
			rig.Server.Transport.BroadcastChatSystem("Doors lock at midnight");
			// Sends Bob a player line on channel 1 from sender id 7 named "Ghost".
			rig.Server.Transport.SendChatPlayer(bob, 7, "Ghost", "boo", channel: 1);
			host.Tree.StepUntil(() => history.GetParsedText().Contains("boo"));
			var lines = history.GetParsedText().Split('\n');
			// System lines carry an [hh:mm] timestamp and no sender.
			Assert.Matches(@"^\[\d\d:\d\d\] Doors lock at midnight$", lines.Single(l => l.Contains("Doors")));
			// A channel 1 line is shown with a [Dead] prefix.
			Assert.EndsWith("[Dead] Ghost: boo", lines.Single(l => l.Contains("boo")));
		} finally {
			host.Shutdown();
		}
	}

	[Fact]
	public void Holding_the_scoreboard_key_shows_the_server_and_its_players() {
		var host = StartClient("--no-steam");
		try {
			using var rig = MatchRig.ServerIn(host.Tree);
			var match = JoinFromMenu(host, rig, "Bob");
			rig.Join("Ann");
			host.Tree.StepUntil(() => match.Players.Players.Count == 2);
			var tab = Find<ServerTabMenu>(match, "ServerTabMenu");
			Assert.False(tab.Visible);

			// Only the press is sent; the menu stays visible while the key is held.
			Input.ParseInputEvent(new InputEventKey { Keycode = Godot.Key.Tab, PhysicalKeycode = Godot.Key.Tab, Pressed = true });
			host.Tree.StepFrames(1);
			Assert.True(tab.Visible);
			Assert.Equal("Test Manor", Find<Label>(tab, "TitleLabel").Text);
			// The endpoint is the label's first field, before a three-space gap.
			Assert.Equal($"Connected: 127.0.0.1:{rig.Port}", Find<Label>(tab, "EndpointLabel").Text.Split("   ")[0]);
			// Two players out of a capacity of eight.
			Assert.Equal("Players 2/8", Find<Label>(tab, "PlayersLabel").Text);
			Assert.Equal(2, Find<VBoxContainer>(tab, "Players").GetChildCount());
			Assert.Contains("Ann", Texts(Find<VBoxContainer>(tab, "Players")));

			Input.ParseInputEvent(new InputEventKey { Keycode = Godot.Key.Tab, PhysicalKeycode = Godot.Key.Tab, Pressed = false });
			host.Tree.StepFrames(1);
			Assert.False(tab.Visible);
		} finally {
			host.Shutdown();
		}
	}

	[Fact]
	public void Without_Steam_the_main_menu_says_Steam_is_unavailable() {
		var host = StartClient();
		try {
			Assert.False(App(host).IsSteamAvailable);
			var menu = Menu(host)!;
			var card = Find<Control>(menu, "SteamProfileCard");
			var avatar = Descendants(card).OfType<SteamAvatar>().Single();
			Assert.Equal(("SteamAvatar", 68), (avatar.Name.ToString(), avatar.PortraitSize));
			Assert.Contains("Steam unavailable", Texts(card));
			Assert.Contains("Friends and lobbies disabled", Texts(card));
			Press(menu.GetNode<Button>($"{Home}/MultiplayerButton"));
			Assert.Equal("Steam unavailable", Find<Label>(menu, "SteamPartyStatusLabel").Text);
			Assert.True(Find<Button>(menu, "CreateSteamPartyButton").Disabled);
			var friends = Find<Control>(menu, "FriendLobbiesPanel");
			// The friends panel holds one button, and it is disabled.
			Assert.True(Descendants(friends).OfType<Button>().Single().Disabled);
		} finally {
			host.Shutdown();
		}
	}

	[Fact]
	public void A_session_overlay_that_was_never_configured_builds_nothing_and_leaves_quietly() {
		var host = StartClient("--no-steam");
		try {
			var overlay = new ConnectedSessionOverlay();
			host.Tree.Root.AddChild(overlay);
			host.Tree.StepFrames(1);
			// An overlay that was never configured adds no children on entering the tree.
			Assert.Equal(0, overlay.GetChildCount());
			// Freeing it at once raises no error.
			overlay.Free();
		} finally {
			host.Shutdown();
		}
	}
}
