/*
 * Tests command-line parsing in AppBootstrap. Each test builds a fresh tree from the given
 * arguments, adds a new AppBootstrap under its root, and reads the parsed properties right away.
 */
using ButlersMansion.App;
using Godot;

namespace ButlersMansion.Tests;

public class AppBootstrapTests {
	/// <summary>
	/// The properties are read straight after AddChild, so parsing must be done by the time the
	/// node joins the tree.
	/// </summary>
	private static AppBootstrap Boot(params string[] args) {
		var tree = TestSetup.NewTree(args);
		var bootstrap = new AppBootstrap();
		tree.Root.AddChild(bootstrap);
		return bootstrap;
	}

	[Fact]
	public void Flags_after_the_separator_set_the_server_options() {
		// "--headless" comes before "--" and the rest after it, so parsing reads both halves. The
		// padded name "  Manor  " is trimmed to "Manor", and "--no-steam" turns SteamEnabled off.
		var boot = Boot("--headless", "--", "--server", "--port", "5000", "--bind", "127.0.0.1", "--max-players", "4",
			"--server-name", "  Manor  ", "--server-description", "Late night", "--no-steam", "--connect-lobby", "77");

		Assert.Equal(AppMode.Server, boot.Mode);
		Assert.Equal(5000, boot.Port);
		Assert.Equal("127.0.0.1", boot.Bind);
		Assert.Equal(4, boot.MaxPlayers);
		Assert.Equal("Manor", boot.ServerName);
		Assert.Equal("Late night", boot.ServerDescription);
		Assert.True(boot.NoSteam);
		Assert.Equal(77UL, boot.ConnectLobbyId);
		Assert.False(boot.SteamEnabled);
	}

	[Fact]
	public void A_later_flag_wins_and_a_mode_flag_resets_the_bind() {
		var boot = Boot("--bind", "0.0.0.0", "--server", "--listen-host", "--port", "1", "--port", "2", "--port", "x",
			"--server-name", "   ");

		Assert.Equal(AppMode.ListenHost, boot.Mode);
		Assert.Equal("127.0.0.1", boot.Bind);
		Assert.Equal(2, boot.Port);
		Assert.Equal(AppBootstrap.DefaultServerName, boot.ServerName);
	}

	[Fact]
	public void Headless_defaults_to_server_on_all_interfaces() {
		var boot = Boot("--headless");

		Assert.Equal(AppMode.Server, boot.Mode);
		Assert.Equal("0.0.0.0", boot.Bind);
	}

	/// <summary>
	/// The lobby id is read as "+connect_lobby=N", "--connect-lobby=N", or "+connect_lobby"
	/// followed by a separate value.
	/// </summary>
	[Theory]
	[InlineData("+connect_lobby=123", null, 123UL)]
	[InlineData("--connect-lobby=9", null, 9UL)]
	[InlineData("+connect_lobby", "5", 5UL)]
	public void Lobby_ids_parse_in_each_form(string flag, string? value, ulong expected) {
		var boot = value is null ? Boot(flag) : Boot(flag, value);

		Assert.Equal(expected, boot.ConnectLobbyId);
	}

	[Fact]
	public void Window_options_are_applied_with_the_minimum_size() {
		var boot = Boot("--win-size", "800,900", "--win-pos", "10,20", "--win-screen", "0");

		Assert.Equal(new Vector2I(800, 900), boot.WindowSize);
		Assert.Equal(new Vector2I(10, 20), boot.WindowPos);
		Assert.Equal(0, boot.WindowScreen);
		// The window is asked for 800x900 but ends up 1280x900: the width is raised to a minimum
		// and the height is kept. The position is applied as given.
		Assert.Equal(new Vector2I(1280, 900), boot.GetWindow().Size);
		Assert.Equal(new Vector2I(10, 20), DisplayServer.WindowGetPosition());
	}
}
