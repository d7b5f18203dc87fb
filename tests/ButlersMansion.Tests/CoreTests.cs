/*
 * Starts the host from project.godot before each test, and shuts it down after each one. Run
 * executes a console line as a local, non-server command. The tests check that setting commands
 * change, save and reload the settings file and are applied to the engine and window. They also
 * check that bad values leave settings untouched, that input bindings can be swapped and reset,
 * that binding strings parse, and that the console handles quoting, help and clear.
 */
using ButlersMansion.Core.DebugConsole;
using ButlersMansion.Core.Input;
using ButlersMansion.Core.Settings;
using ButlersMansion.Game.Controls;
using ButlersMansion.Host;
using ButlersMansion.UI.Scaling;
using Godot;

namespace ButlersMansion.Tests;

/// <summary>Settings, input actions and the debug console, started from project.godot as the host does.</summary>
public class CoreTests : IDisposable {
	private readonly GameHost _host;

	/// <summary>
	/// xUnit builds a new instance for each test, so each test gets its own tree and host.
	/// </summary>
	public CoreTests() {
		TestSetup.NewTree();
		// Arguments after "--" are user arguments, passed here with a window size.
		_host = GameHost.Start(new[] { "--", "--win-size", "1600,900" }, TestSetup.ProjectDir);
		_host.Tree.StepFrames(1);
	}

	/// <summary>
	/// xUnit calls this after each test, so no host outlives it.
	/// </summary>
	public void Dispose() => _host.Shutdown();

	private static ConsoleCommandResult Run(string line) =>
		ConsoleService.Instance.ExecuteCommand(line, ConsoleCommandOrigin.Local, peerId: -1, isServer: false);

	[Fact]
	public void Setting_commands_change_save_and_reload_the_settings_file() {
		AudioSettings? changed = null;
		// Captures the audio settings the service publishes, to check the volume command raised
		// the change.
		SettingsService.Instance!.AudioChanged += audio => changed = audio;

		Assert.Equal("volume = 0.25", Assert.Single(Run("volume 0.25").Lines));
		Assert.Equal(0.25f, changed?.MasterVolume);
		Assert.True(Run("max_fps 144").Success);
		Assert.True(Run("window_mode fullscreen").Success);
		Assert.True(Run("game_info_corner bottom_left").Success);
		Assert.True(Run("resolution 1920x1080").Success);
		// Changes the interface scale in memory only; settings_save then writes it to the file
		// together with the command-made changes.
		SettingsService.Instance.Store(SettingsService.Instance.Current with { Interface = new InterfaceSettings(0.75f, false) }, save: false);
		Assert.True(Run("settings_save").Success);
		Assert.Contains("144", File.ReadAllText(ProjectSettings.GlobalizePath(SettingsService.SettingsPath)));

		var settings = SettingsService.Instance;
		var saved = settings.Current;
		// Changes volume and interface in memory without saving, so the load below has something
		// to undo.
		settings.Store(saved with { Audio = saved.Audio with { MasterVolume = 0.75f }, Interface = InterfaceSettings.Default }, save: false);
		Assert.Equal((0.75f, 1f), (settings.Audio.MasterVolume, UiScaleService.Instance.Scale));
		// Loading restores the saved values: volume 0.25 and UI scale 0.75.
		Assert.True(Run("settings_load").Success);

		Assert.Equal((0.25f, 0.75f), (settings.Audio.MasterVolume, UiScaleService.Instance.Scale));
		Assert.Equal(144, settings.Graphics.FrameRateLimit);
		Assert.Equal(WindowDisplayMode.Fullscreen, settings.Graphics.WindowMode);
		Assert.Equal(GameInfoCorner.BottomLeft, settings.Hud.GameInfoCorner);
		// The loaded settings are applied to the display server and the engine, not only stored.
		Assert.Equal(DisplayServer.WindowMode.Fullscreen, DisplayServer.WindowGetMode());
		Assert.Equal(144, Engine.MaxFps);
		Assert.StartsWith("max_fps = 144", Assert.Single(Run("max_fps").Lines));
	}

	[Theory]
	[InlineData("volume 2")]
	[InlineData("volume loud")]
	[InlineData("max_fps 501")]
	[InlineData("max_fps 1 2")]
	[InlineData("window_mode sideways")]
	[InlineData("resolution 1920")]
	[InlineData("game_info maybe")]
	public void Bad_setting_values_are_refused_and_change_nothing(string line) {
		var before = SettingsService.Instance!.Current;

		Assert.False(Run(line).Success);
		// Compared as a whole, so a failed command must not change any part of the settings.
		Assert.Equal(before, SettingsService.Instance.Current);
	}

	[Fact]
	public void Game_actions_are_registered_at_start_and_follow_rebinding() {
		var forward = new InputEventKey { PhysicalKeycode = Key.W, Pressed = true };
		Assert.True(forward.IsActionPressed("player_move_forward"));

		var bindings = SettingsService.Instance!.InputBindings;
		var e = InputBinding.FromKey(Key.E);
		// E is already the primary key of player_interact, so binding it to player_run reports
		// that conflict.
		Assert.True(bindings.TryFindConflict("player_run", InputBindingSlot.Primary, e, out var conflict));
		Assert.Equal("player_interact", conflict.ActionName);

		// Returns a new binding set in which the two actions swap keys: run takes E and interact
		// takes run's old primary key.
		var swapped = bindings.SetBinding("player_run", InputBindingSlot.Primary, e, out var displaced);
		Assert.NotNull(displaced);
		Assert.Equal(e, swapped.GetBindings("player_run").Primary);
		Assert.Equal(bindings.GetBindings("player_run").Primary, swapped.GetBindings("player_interact").Primary);

		SettingsService.Instance.Store(SettingsService.Instance.Current with { InputBindings = swapped }, save: false);
		Assert.True(new InputEventKey { PhysicalKeycode = Key.E, Pressed = true }.IsActionPressed("player_run"));
		// The first physical key of interact, with E passed as the fallback, is now Shift, which
		// was run's old key.
		Assert.Equal(Key.Shift, GameInputActions.FirstPhysicalKey("player_interact", Key.E));

		// bindings is unchanged by SetBinding and equals the defaults, so resetting the swapped
		// set gives it back.
		Assert.Equal(bindings, swapped.ResetAll());
		Assert.Equal(bindings.GetBindings("player_run"), swapped.ResetAction("player_run").GetBindings("player_run"));
	}

	[Fact]
	public void Binding_text_round_trips_and_digits_parse_as_number_keys() {
		// A digit after "key:" means the number-row key Key1.
		Assert.True(InputBinding.TryParse("key:1", out var one));
		Assert.Equal(InputBinding.FromKey(Key.Key1), one);
		var mouse = InputBinding.FromMouseButton(MouseButton.Xbutton1);
		// A mouse button written with ToConfigString parses back to an equal binding.
		Assert.True(InputBinding.TryParse(mouse.ToConfigString(), out var parsed));
		Assert.Equal(mouse, parsed);
	}

	[Fact]
	public void Console_runs_help_echo_and_clear_and_reports_bad_quoting() {
		var console = ConsoleService.Instance;

		// The quoted pair stays one argument, and echo joins its arguments with single spaces.
		Assert.Equal("a b c", Assert.Single(Run("echo \"a b\" c").Lines));
		Assert.Contains(Run("help").Lines, line => line.Contains("volume"));
		Assert.Equal("Unterminated quote.", Assert.Single(Run("echo \"open").Lines));
		Assert.False(Run("nope").Success);

		// Submitted commands add their output to the console entries, and "clear" removes them.
		console.SubmitLocalCommand("echo hi");
		Assert.Contains(console.Entries, entry => entry.Message == "hi");
		console.SubmitLocalCommand("clear");
		Assert.DoesNotContain(console.Entries, entry => entry.Message == "hi");
	}
}
