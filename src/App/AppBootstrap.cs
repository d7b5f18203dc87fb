/*
 * Reads the command line when the node enters the tree to choose dedicated server, listen host or
 * default mode, along with network, Steam, lobby and window options, then sizes and places the
 * window. _EnterTree publishes the node as the static instance, registers default input actions,
 * parses arguments and only then applies the layout, so the layout sees parsed window values. A
 * headless display forces server mode and skips all window changes.
 */
using System;
using System.Linq;

using ButlersMansion.Core.Logging;
using ButlersMansion.Game.Controls;
using Godot;

namespace ButlersMansion.App;

/// <summary>
/// Parses CLI, sets app mode and applies the window layout.
/// </summary>
public partial class AppBootstrap : Node {
	/// <summary>
	/// Assigned in _EnterTree, so it stays null until this node has entered the tree.
	/// </summary>
	public static AppBootstrap? Instance { get; private set; }

	public AppMode Mode { get; private set; }
	public string Bind { get; private set; } = "127.0.0.1";
	public int Port { get; private set; } = 42069;
	public int MaxPlayers { get; private set; } = 8;
	public string ServerName { get; private set; } = DefaultServerName;
	public string ServerDescription { get; private set; } = DefaultServerDescription;
	public bool NoSteam { get; private set; }
	public uint SteamAppId { get; private set; } = 480;
	public bool EnsureSteamAppIdFile { get; private set; } = OS.IsDebugBuild();
	public bool SteamNetworkDebug { get; private set; }
	/// <summary>
	/// Steam stays off in server mode or on a headless display, even without --no-steam.
	/// </summary>
	public bool SteamEnabled => !NoSteam && Mode != AppMode.Server && DisplayServer.GetName() != "headless";
	public ulong? ConnectLobbyId { get; private set; }
	public Vector2I? WindowSize { get; private set; }
	public Vector2I? WindowPos { get; private set; }
	public int? WindowScreen { get; private set; }

	public const string DefaultServerName = "Butler's Mansion";
	public const string DefaultServerDescription = "Private mansion session";
	private static readonly Vector2I MinWindowSize = new(1280, 720);

	public override void _EnterTree() {
		Instance = this;
		GameInputActions.EnsureDefaults();
		ParseArgs();
		ApplyWindowLayout();
		Log.Info("Bootstrap", $"Mode={Mode} Bind={Bind} Port={Port} MaxPlayers={MaxPlayers} ServerName='{ServerName}'");
	}

	private void ParseArgs() {
		// Runs before the argument loop, so a later --listen-host can still override the forced
		// server mode.
		if (OS.HasFeature("dedicated_server") || DisplayServer.GetName() == "headless") {
			Mode = AppMode.Server;
			Bind = "0.0.0.0";
		}
		// Engine arguments come before user arguments, and each match overwrites the field, so the
		// last occurrence wins: "--port 7000 -- --port 7001" leaves 7001.
		var args = OS.GetCmdlineArgs().Concat(OS.GetCmdlineUserArgs()).ToArray();
		for (int i = 0; i < args.Length; i++) {
			string a = args[i];
			switch (a) {
				// Mode flags also reset Bind, so --bind only takes effect when it appears after
				// them.
				case "--server":
					Mode = AppMode.Server;
					Bind = "0.0.0.0";
					break;
				case "--listen-host":
					Mode = AppMode.ListenHost;
					Bind = "127.0.0.1";
					break;
				// The guard ignores a value flag given as the last argument. An unparsable value
				// still consumes the next argument and keeps the previous value.
				case "--port" when i + 1 < args.Length:
					if (int.TryParse(args[++i], out int p)) Port = p;
					break;
				case "--bind" when i + 1 < args.Length:
					Bind = args[++i];
					break;
				case "--max-players" when i + 1 < args.Length:
					if (int.TryParse(args[++i], out int mp)) MaxPlayers = mp;
					break;
				case "--server-name" when i + 1 < args.Length:
					ServerName = NormalizeMetadata(args[++i], ServerName);
					break;
				case "--server-description" when i + 1 < args.Length:
					ServerDescription = NormalizeMetadata(args[++i], ServerDescription);
					break;
				case "--no-steam":
					NoSteam = true;
					break;
				case "--steam-app-id" when i + 1 < args.Length:
					if (uint.TryParse(args[++i], out uint sa)) SteamAppId = sa;
					break;
				case "--ensure-steam-appid":
					EnsureSteamAppIdFile = true;
					break;
				case "--no-steam-appid-file":
					EnsureSteamAppIdFile = false;
					break;
				case "--steam-net-debug":
					SteamNetworkDebug = true;
					break;
				case "--connect-lobby" when i + 1 < args.Length:
				case "+connect_lobby" when i + 1 < args.Length:
					if (ulong.TryParse(args[++i], out ulong cl)) ConnectLobbyId = cl;
					break;
				// Handles the single-token "=" forms, such as "+connect_lobby=123", after the
				// exact flag names fail to match.
				case var _ when TryParseConnectLobbyArg(a, out ulong connectLobbyId):
					ConnectLobbyId = connectLobbyId;
					break;
				case "--win-size" when i + 1 < args.Length:
					if (TryParseVec2I(args[++i], out var ws)) WindowSize = ws;
					break;
				case "--win-pos" when i + 1 < args.Length:
					if (TryParseVec2I(args[++i], out var wp)) WindowPos = wp;
					break;
				case "--win-screen" when i + 1 < args.Length:
					if (int.TryParse(args[++i], out int screen)) WindowScreen = screen;
					break;
			}
		}
	}

	/// <summary>
	/// Surrounding whitespace is trimmed, and a null or blank value keeps the fallback, so "  "
	/// leaves the current name.
	/// </summary>
	private static string NormalizeMetadata(string value, string fallback) {
		string normalized = value?.Trim() ?? string.Empty;
		return string.IsNullOrWhiteSpace(normalized) ? fallback : normalized;
	}

	private void ApplyWindowLayout() {
		if (DisplayServer.GetName() == "headless") return;
		GetWindow().MinSize = MinWindowSize;
		// The window position is resolved against this screen, so the screen must be chosen before
		// placement.
		var screen = WindowScreen ?? DisplayServer.GetPrimaryScreen();
		DisplayServer.WindowSetCurrentScreen(screen);
		if (WindowSize is { } size) {
			// Sizes only grow to the minimum, so 800,600 becomes 1280,720.
			DisplayServer.WindowSetSize(ClampWindowSize(size));
		}
		if (WindowPos is { } pos) {
			// The position is offset from the usable area's origin. A usable rect at (1920,0) with
			// pos 100,50 places the window at (2020,50).
			var usable = DisplayServer.ScreenGetUsableRect(screen);
			DisplayServer.WindowSetPosition(usable.Position + pos);
		}
	}

	private static Vector2I ClampWindowSize(Vector2I size) =>
		new(Mathf.Max(size.X, MinWindowSize.X), Mathf.Max(size.Y, MinWindowSize.Y));

	private static bool TryParseVec2I(string s, out Vector2I v) {
		v = default;
		// Expects exactly "x,y", so "1280x720" or "1,2,3" fails and leaves the default.
		var parts = s.Split(',');
		if (parts.Length != 2) return false;
		if (!int.TryParse(parts[0], out int x) || !int.TryParse(parts[1], out int y)) return false;
		v = new Vector2I(x, y);
		return true;
	}

	/// <summary>
	/// Each slice offset equals its prefix length: "+connect_lobby=" has 15 characters and
	/// "--connect-lobby=" has 16.
	/// </summary>
	private static bool TryParseConnectLobbyArg(string arg, out ulong lobbyId) {
		lobbyId = 0;
		if (arg.StartsWith("+connect_lobby=", StringComparison.Ordinal))
			return ulong.TryParse(arg[15..], out lobbyId);
		if (arg.StartsWith("--connect-lobby=", StringComparison.Ordinal))
			return ulong.TryParse(arg[16..], out lobbyId);
		return false;
	}
}
