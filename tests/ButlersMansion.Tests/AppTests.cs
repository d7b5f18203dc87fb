/*
 * Runs the whole program. Each test builds a tree and starts a GameHost with command-line
 * arguments, then steps frames until a condition holds. It drives AppRoot through menu buttons,
 * BeginJoin, LeaveSession and console commands, and checks sessions, errors, menu state and toast
 * text. Every test calls Stop in a finally block, so a failed assertion still shuts the host down.
 * Helper ENet hosts and the server process are released after Stop.
 */
using System.Diagnostics;
using ButlersMansion.App;
using ButlersMansion.Core.DebugConsole;
using ButlersMansion.Host;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Scenes;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Network.Snapshot;
using ButlersMansion.Network.Transport;
using ButlersMansion.Sessions;
using ButlersMansion.UI.DebugConsole;
using ButlersMansion.UI.Hud;
using ButlersMansion.UI.MainMenu;
using Godot;

namespace ButlersMansion.Tests;

/// <summary>The program end to end: each test starts the autoloads of project.godot as the host does.</summary>
public class AppTests {
	[Fact]
	public void A_dedicated_server_binds_starts_its_lobby_match_and_admits_a_client() {
		// A free UDP port is picked for each test, so it does not depend on a fixed port being
		// open.
		int port = Waiting.FreeUdpPort();
		var host = Start("--headless", "--server", "--port", $"{port}", "--max-players", "4", "--server-name", "Manor");
		try {
			var project = new ConfigFile();
			project.Load("res://project.godot");
			// The comparison is over sequences, so the root's children must match the autoload
			// keys of project.godot both by name and in order.
			Assert.Equal(project.GetSectionKeys("autoload"), host.Tree.Root.GetChildren().Select(n => n.Name.ToString()));
			host.Tree.StepFrames(2);
			var app = App(host);
			var server = app.GetNode<ServerSession>("ServerSession");
			Assert.Equal(new[] { "ServerSession" }, app.GetChildren().Select(n => n.Name.ToString()));
			Assert.Same(server, ((ISessionRegistry)app).Current);
			Assert.Equal(MatchPhase.Prepare, server.Match.PhaseMachine.Current?.Id);
			Assert.Equal(MatchSceneId.Lobby, server.Match.SceneDirector.CurrentSceneId);
			Assert.True(NetTransport.Instance.IsServer && NetTransport.Instance.IsActive);

			// The rig starts no server of its own and connects to the port the host is listening
			// on.
			using var rig = MatchRig.In(host.Tree, withServer: false, port);
			var client = rig.Connect("Alice");
			// Recording starts before StartSession so the first snapshot is caught. Assert.Single
			// later checks that exactly one world snapshot had arrived by the time the server name
			// showed up.
			var snapshots = client.Record<WorldSnapshotPacket>();
			client.StartSession("Alice");
			// The server's SnapshotService sends each handshaked peer the world; the client's applies it.
			rig.Until(() => client.Match?.ServerInfo.Info.Name == "Manor");
			Assert.Equal(4, client.Match.ServerInfo.Info.MaxPlayers);
			Assert.Single(snapshots);
			Assert.Equal("Manor", client.AcceptedServerName);
			Assert.Equal("Alice", server.Match.Players.Find(client.PeerId)?.DisplayName);
		} finally {
			Stop(host);
		}
	}

	[Fact]
	public void A_dedicated_server_that_cannot_bind_its_port_exits_with_code_1() {
		int port = Waiting.FreeUdpPort();
		// This ENet host binds the port first, so the dedicated server's own bind fails.
		var holder = new ENetConnection();
		Assert.Equal(Error.Ok, holder.CreateHostBound("0.0.0.0", port, 1));
		var host = Start("--headless", "--server", "--port", $"{port}");
		try {
			// Checked with no frames stepped, so the quit request and exit code 1 are set during
			// Start itself.
			Assert.True(host.Tree.QuitRequested);
			Assert.Equal(1, host.Tree.ExitCode);
			Assert.Null(App(host).GetNodeOrNull("ServerSession"));
			Assert.Null(((ISessionRegistry)App(host)).Current);
		} finally {
			Stop(host);
			// The holder is destroyed only after Stop, so the port stays taken for the whole test.
			holder.Destroy();
		}
	}

	[Fact]
	public void A_client_joins_a_dedicated_server_process_through_the_menu_loses_it_and_quits() {
		int port = Waiting.FreeUdpPort();
		// The server runs as a real separate process. The finally block kills it if it is still
		// running and waits for it to exit.
		using var server = StartServerProcess(port, "--server-name", "Manor");
		var host = Start("--no-steam");
		try {
			host.Tree.StepFrames(1);
			var app = App(host);
			var sessions = (ISessionRegistry)app;
			int started = 0, ended = 0;
			sessions.Started += _ => started++;
			sessions.Ended += () => ended++;
			Assert.NotNull(app.GetNodeOrNull<ConsoleOverlay>("ConsoleOverlay"));
			Assert.NotNull(app.GetNodeOrNull<GameInfoOverlay>("GameInfoOverlay"));
			var menu = Menu(app)!;
			Control<LineEdit>(menu, "DisplayNameInput").Text = "Alice";
			Control<LineEdit>(menu, "IpInput").Text = "127.0.0.1";
			Control<LineEdit>(menu, "PortInput").Text = $"{port}";
			// Emitting "pressed" acts as a click. The status text is already set when the call
			// returns, before any frame is stepped.
			Control<Button>(menu, "JoinButton").EmitSignal("pressed");
			Assert.Equal($"Connecting to 127.0.0.1:{port}...", app.JoinStatusText);

			// Connected: the client session sends its handshake; its match waits for the answer.
			host.Tree.StepUntil(() => sessions.Current is ClientSession);
			Assert.Equal("Connected. Waiting for server...", app.JoinStatusText);
			Assert.Null(sessions.Current!.Match);

			// This wait gets a longer limit than the default because a real process has to answer
			// the handshake.
			host.Tree.StepUntil(() => Menu(app) is null && sessions.Current?.Match?.ServerInfo.Info.Name == "Manor", 20);
			Assert.False(app.IsJoinPending);
			var session = sessions.Current!;
			Assert.Equal(1, session.MyPeerId);
			Assert.Equal("Alice", session.Match!.Players.Find(1)?.DisplayName);
			host.Tree.StepUntil(() => Toasts(host).Contains($"Connected | Manor - 127.0.0.1:{port}"));
			Assert.Equal(1, started);

			// Mouse look at the centre of the screen, under the overlay and the level HUD, turns the pawn.
			var pawn = session.Match.FindChildren("*", "", true, false).OfType<Game.Pawn.PlayerPawn>().Single(p => p.IsLocalAuthority);
			// The test waits for the mouse to be captured before sending motion.
			host.Tree.StepUntil(() => Input.MouseMode == Input.MouseModeEnum.Captured);
			float yaw = pawn.Rotation.Y;
			// The event sits at the centre of the visible rect, under the overlay and the HUD.
			// With 100 pixels of horizontal motion, the yaw must change at three decimal places.
			Input.ParseInputEvent(new InputEventMouseMotion { Relative = new Vector2(100, 0), Position = host.Tree.Root.GetVisibleRect().Size / 2 });
			host.Tree.StepFrames(1);
			Assert.NotEqual(yaw, pawn.Rotation.Y, 3);

			// Killing the process drops the server without a clean disconnect. The client then has
			// to fall back to the menu, count one Ended, and show the connection-lost error and
			// toast.
			server.Kill();
			host.Tree.StepUntil(() => Menu(app) is not null, 15);
			Assert.Null(sessions.Current);
			Assert.Equal(1, ended);
			Assert.Equal("Disconnected from server", app.PeekLastError());
			host.Tree.StepUntil(() => Toasts(host).Contains("Connection Lost | The server closed the connection or became unreachable."));

			Control<Button>(Menu(app)!, "QuitButton").EmitSignal("pressed");
			Assert.True(host.Tree.QuitRequested);
			// Quitting from the menu exits with 0, while a server that cannot bind exits with 1.
			Assert.Equal(0, host.Tree.ExitCode);
		} finally {
			Stop(host);
			if (!server.HasExited) server.Kill();
			server.WaitForExit(5000);
		}
	}

	[Fact]
	public void A_refused_handshake_shows_the_servers_reason() {
		var host = Start("--no-steam");
		try {
			using var rig = MatchRig.In(host.Tree, withServer: true);
			host.Tree.StepFrames(1);
			var app = App(host);
			// A name made only of a control character is refused with the same reason as a missing
			// name. The server also adds no player for it.
			Assert.Equal(Error.Ok, app.BeginJoin("\u0001", "127.0.0.1", rig.Port));
			host.Tree.StepUntil(() => !app.IsJoinPending);
			Assert.Equal("Display name is required", app.PeekLastError());
			Assert.Null(((ISessionRegistry)app).Current);
			Assert.Empty(rig.Server.Match.Players.Players);
			host.Tree.StepUntil(() => Control<Label>(Menu(app)!, "ErrorLabel").Text == "Display name is required");
			host.Tree.StepUntil(() => Toasts(host).Contains("Connection Lost | Display name is required"));
		} finally {
			Stop(host);
		}
	}

	[Fact]
	public void A_server_that_never_answers_the_handshake_times_out_after_ten_seconds() {
		int port = Waiting.FreeUdpPort();
		// This bare ENet host accepts the connection but never answers the handshake. The test
		// pumps it with Service inside each step predicate, since nothing else services it.
		var silent = new ENetConnection();
		Assert.Equal(Error.Ok, silent.CreateHostBound("127.0.0.1", port, 4));
		var host = Start("--no-steam");
		try {
			host.Tree.StepFrames(1);
			var app = App(host);
			app.BeginJoin("Alice", "127.0.0.1", port);
			host.Tree.StepUntil(() => { silent.Service(); return app.JoinStatusText == "Connected. Waiting for server..."; });
			// Timing starts only once the connection is up, so it measures just the handshake
			// wait. The 9.5 to 14 second range leaves slack around a ten-second timeout.
			var handshaking = Stopwatch.StartNew();
			host.Tree.StepUntil(() => { silent.Service(); return !app.IsJoinPending; }, 15);
			Assert.InRange(handshaking.Elapsed.TotalSeconds, 9.5, 14);
			Assert.Equal("Connection timed out", app.PeekLastError());
			Assert.Null(((ISessionRegistry)app).Current);
			host.Tree.StepUntil(() => Toasts(host).Contains("Connection Lost | Connection timed out while waiting for the server."));
			Assert.Equal("Connection timed out", Control<Label>(Menu(app)!, "ErrorLabel").Text);
		} finally {
			Stop(host);
			silent.Destroy();
		}
	}

	[Fact]
	public void Cancelling_a_join_and_leaving_a_match_return_to_the_menu_without_an_error() {
		var host = Start("--no-steam");
		try {
			using var rig = MatchRig.In(host.Tree, withServer: true);
			host.Tree.StepFrames(1);
			var app = App(host);
			var sessions = (ISessionRegistry)app;
			int ended = 0;
			sessions.Ended += () => ended++;

			app.BeginJoin("Alice", "127.0.0.1", rig.Port);
			// Cancel is pressed straight after BeginJoin. The 30 stepped frames then confirm that
			// no session appears late.
			Control<Button>(Menu(app)!, "CancelButton").EmitSignal("pressed");
			Assert.False(app.IsJoinPending);
			host.Tree.StepFrames(30);
			Assert.Null(sessions.Current);
			Assert.NotNull(Menu(app));

			app.BeginJoin("Bob", "127.0.0.1", rig.Port);
			host.Tree.StepUntil(() => Menu(app) is null && sessions.Current?.Match is not null);
			Assert.Equal("Bob", Assert.Single(rig.Server.Match.Players.Players).DisplayName);
			// Ended counts 1 here: the cancelled join never started a session, so only this leave
			// ends one. A voluntary leave leaves no error and shows no "Connection Lost" toast.
			app.LeaveSession();
			host.Tree.StepUntil(() => Menu(app) is not null && rig.Server.Match.Players.Players.Count == 0);
			Assert.Null(sessions.Current);
			Assert.Equal(1, ended);
			Assert.Null(app.PeekLastError());
			Assert.DoesNotContain("Connection Lost", Toasts(host));
		} finally {
			Stop(host);
		}
	}

	[Fact]
	public void A_listen_host_plays_in_its_own_lobby_served_from_a_hidden_viewport() {
		var host = Start("--listen-host", "--no-steam");
		try {
			var app = App(host);
			var sessions = (ISessionRegistry)app;
			host.Tree.StepUntil(() => sessions.Current?.Match is not null && !app.IsJoinPending);
			var client = Assert.IsType<ClientSession>(sessions.Current);
			Assert.Same(app, client.GetParent());
			Assert.Null(Menu(app));
			Assert.Equal("loopback", app.ConnectedAddress);

			var viewport = app.GetNode<SubViewport>("ListenServerViewport");
			// The hosted server runs in its own World3D, so its match and the client's match keep
			// separate scenes.
			Assert.True(viewport.OwnWorld3D);
			var server = viewport.GetNode<ServerSession>("ListenServerSession");
			Assert.NotNull(server.GetNodeOrNull<PacketBus>("PacketBus"));
			Assert.NotNull(server.GetNodeOrNull<PacketRouter>("PacketRouter"));
			Assert.NotNull(server.GetNodeOrNull<SnapshotService>("SnapshotService"));
			Assert.NotSame(server.Match, client.Match);
			Assert.Equal("Host", server.Match.Players.Find(client.MyPeerId)?.DisplayName);
			host.Tree.StepUntil(() => client.Match.Players.Find(client.MyPeerId) is not null);
			host.Tree.StepUntil(() => Toasts(host).Contains("Connected | Butler's Mansion - local lobby"));

			// Leaving tears the hosted server down and goes back to the IP transport.
			app.LeaveSession();
			host.Tree.StepUntil(() => Menu(app) is not null && app.GetNodeOrNull("ListenServerViewport") is null);
			Assert.Null(sessions.Current);
			// After leaving, the transport name goes back to NetTransport.
			Assert.Equal(nameof(NetTransport), app.NetworkTransportName);
		} finally {
			Stop(host);
		}
	}

	[Fact]
	public void Without_no_steam_every_steam_path_reports_steam_unavailable() {
		string appIdFile = Path.Combine(TestSetup.ProjectDir, "steam_appid.txt");
		// The app id file is deleted so the test shows that startup writes it again.
		File.Delete(appIdFile);
		// Without "--no-steam", startup tries Steam, and SteamClient.Init throws. That failure has
		// to appear as the "Steam is unavailable" error.
		var host = Start("--connect-lobby", "123");
		try {
			var app = App(host);
			// ConsumeLastError takes the startup error, so the error peeked at later comes from
			// steam_join.
			Assert.Equal("Steam is unavailable", app.ConsumeLastError());
			Assert.False(app.IsSteamAvailable);
			Assert.False(app.IsSteamLobbyAvailable);
			Assert.Contains(ConsoleService.Instance.Entries, e => e.Message.StartsWith("Steam unavailable"));
			Assert.Equal("480", File.ReadAllText(appIdFile).Trim());

			var status = Run("steam_status");
			Assert.True(status.Success);
			Assert.StartsWith("Steam enabled=False available=False appId=480", status.Lines[0]);
			Assert.Contains($"  wrote: {appIdFile}", status.Lines);
			Assert.Equal((false, "No active Steam lobby or Steam overlay is unavailable."), OneLine(Run("steam_invite")));
			// steam_join reports success and prints the join line. The join still fails: the error
			// is set, no join is pending after a frame, and the menu stays up.
			Assert.Equal((true, "Joining Steam lobby 123..."), OneLine(Run("steam_join 123")));
			Assert.Equal("Steam is unavailable", app.PeekLastError());
			host.Tree.StepFrames(1);
			Assert.False(app.IsJoinPending);
			Assert.NotNull(Menu(app));
		} finally {
			Stop(host);
		}
	}

	private static GameHost Start(params string[] args) {
		TestSetup.NewTree(args);
		return GameHost.Start(args, TestSetup.ProjectDir);
	}

	private static void Stop(GameHost host) {
		host.Tree.StepFrames(1);
		host.Shutdown();
	}

	private static AppRoot App(GameHost host) => host.Tree.Root.GetNode<AppRoot>("AppRoot");

	/// <summary>
	/// Null means no menu is shown. The tests use this as the sign that a match is on screen.
	/// </summary>
	private static MainMenu? Menu(AppRoot app) => app.GetChildren().OfType<MainMenu>().FirstOrDefault();

	/// <summary>The menu moves its controls into tabs at _Ready, so they are found by name.</summary>
	private static T Control<T>(Node menu, string name) where T : Node => (T)menu.FindChild(name, true, false)!;

	/// <summary>Title and message of each toast shown, as "Title | Message".</summary>
	private static string Toasts(GameHost host) => string.Join(" | ", host.Tree.Root.GetNode("ToastService")
		.FindChildren("*", "Label", true, false).Cast<Label>().Select(l => l.Text).Where(t => t.Length > 0));

	private static ConsoleCommandResult Run(string command) =>
		ConsoleService.Instance.ExecuteCommand(command, ConsoleCommandOrigin.Local, -1, false);

	/// <summary>
	/// Assert.Single fails if the command printed more than one line.
	/// </summary>
	private static (bool, string) OneLine(ConsoleCommandResult result) => (result.Success, Assert.Single(result.Lines));

	/// <summary>The host program as a dedicated server in its own process; returns once it listens.</summary>
	private static Process StartServerProcess(int port, params string[] extra) {
		var start = new ProcessStartInfo("dotnet") { WorkingDirectory = TestSetup.ProjectDir, RedirectStandardOutput = true };
		// The host DLL is found in the test output directory and run with "dotnet", with the
		// project directory as its working directory.
		foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "ButlersMansion.Host.dll"), "--headless", "--server", "--port", $"{port}" }.Concat(extra))
			start.ArgumentList.Add(arg);
		var listening = new System.Threading.ManualResetEventSlim();
		var process = Process.Start(start)!;
		// The handler is attached before BeginOutputReadLine, so no output line is read before
		// anything listens for it.
		process.OutputDataReceived += (_, e) => { if (e.Data?.Contains("Server listening") == true) listening.Set(); };
		process.BeginOutputReadLine();
		// If "Server listening" does not appear within 30 seconds, the process is killed and the
		// test fails. This way a server that never listens is not left running.
		if (!listening.Wait(TimeSpan.FromSeconds(30))) {
			process.Kill();
			Assert.Fail("the server process did not listen");
		}
		return process;
	}
}
