// Stand-in for the Godot engine's C# API: OS, Engine, Time, GD, ProjectSettings and the
// display server. The host hands in the command line and the project folder.
using System.Diagnostics;

namespace Godot;

public static partial class OS {
	private static string[] _args = System.Array.Empty<string>();
	private static string[] _userArgs = System.Array.Empty<string>();

	/// <summary>Set by the host: the arguments before and after "--".</summary>
	public static void SetCmdlineArgs(string[] engineArgs, string[] userArgs) {
		_args = engineArgs;
		_userArgs = userArgs;
	}

	public static string[] GetCmdlineArgs() => (string[])_args.Clone();
	public static string[] GetCmdlineUserArgs() => (string[])_userArgs.Clone();
	/// <summary>
	/// Tags come from a fixed table: "linux", "debug" and "64" are always true and any tag not in
	/// the table is false, while Godot answers from the actual platform and build.
	/// </summary>
	public static bool HasFeature(string tagName) => tagName switch {
		"debug" or "pc" or "linux" or "64" or "x86_64" => true,
		"editor" or "release" or "template" or "dedicated_server" or "web" or "mobile" => false,
		_ => false,
	};
	/// <summary>
	/// Always true, even where Godot would report a release build as false.
	/// </summary>
	public static bool IsDebugBuild() => true;
	public static string GetExecutablePath() => Environment.ProcessPath ?? string.Empty;
	/// <summary>
	/// Always "Linux", whatever the host system is, unlike Godot, which names the running platform.
	/// </summary>
	public static string GetName() => "Linux";
	public static int GetProcessId() => Environment.ProcessId;
	public static string GetLocale() => "en_US";
	public static string GetLocaleLanguage() => "en";
	public static string GetEnvironment(string variable) => Environment.GetEnvironmentVariable(variable) ?? string.Empty;
	public static bool HasEnvironment(string variable) => Environment.GetEnvironmentVariable(variable) is not null;
	public static void SetEnvironment(string variable, string value) => Environment.SetEnvironmentVariable(variable, value);
	public static string GetUserDataDir() => ProjectSettings.GlobalizePath("user://");
	public static int GetProcessorCount() => Environment.ProcessorCount;
	public static ulong GetStaticMemoryUsage() => (ulong)GC.GetTotalMemory(false);
	public static bool IsStdOutVerbose() => false;
	/// <summary>
	/// Opens nothing and always returns Unavailable, while Godot hands the URI to the system's
	/// default handler.
	/// </summary>
	public static Error ShellOpen(string uri) => Error.Unavailable;
	public static void DelayMsec(int msec) => System.Threading.Thread.Sleep(msec);
	public static bool RequestPermissions() => true;

	public static string GetKeycodeString(Key code) {
		code &= (Key)KeyModifierMask.CodeMask;
		return code switch {
			Key.None => string.Empty,
			>= Key.A and <= Key.Z => ((char)code).ToString(),
			>= Key.Key0 and <= Key.Key9 => ((char)code).ToString(),
			Key.Quoteleft => "QuoteLeft",
			Key.Bracketleft => "BracketLeft",
			Key.Bracketright => "BracketRight",
			Key.Pageup => "PageUp",
			Key.Pagedown => "PageDown",
			Key.Capslock => "CapsLock",
			Key.Kp0 or Key.Kp1 or Key.Kp2 or Key.Kp3 or Key.Kp4 or Key.Kp5 or Key.Kp6 or Key.Kp7 or Key.Kp8 or Key.Kp9 => "Kp " + (code - Key.Kp0),
			_ => Enum.IsDefined(code) ? code.ToString() : $"Unknown",
		};
	}

	public static Key FindKeycodeFromString(string name) {
		foreach (Key k in Enum.GetValues<Key>())
			if (string.Equals(GetKeycodeString(k), name, StringComparison.OrdinalIgnoreCase)) return k;
		return Key.None;
	}
}

public static partial class Engine {
	private static readonly Dictionary<string, GodotObject> Singletons = new();

	public static bool IsEditorHint() => false;
	public static int MaxFps { get; set; }
	public static int PhysicsTicksPerSecond { get; set; } = 60;
	public static int MaxPhysicsStepsPerFrame { get; set; } = 8;
	public static double TimeScale { get; set; } = 1.0;
	/// <summary>Set by the host's frame loop.</summary>
	public static double FramesPerSecond { get; set; }
	public static double GetFramesPerSecond() => FramesPerSecond;
	public static ulong GetProcessFrames() => SceneTree.Current?.FrameCount ?? 0;
	/// <summary>
	/// Returns the same frame count as the process counter, unlike Godot, which counts physics
	/// frames separately at its own tick rate.
	/// </summary>
	public static ulong GetPhysicsFrames() => SceneTree.Current?.FrameCount ?? 0;
	public static ulong GetFramesDrawn() => SceneTree.Current?.FrameCount ?? 0;
	public static MainLoop? GetMainLoop() => SceneTree.Current;
	/// <summary>
	/// Always false, even during a physics step, where Godot returns true.
	/// </summary>
	public static bool IsInPhysicsFrame() => false;
	public static Godot.Collections.Dictionary GetVersionInfo() => new() { ["major"] = 4, ["minor"] = 4, ["patch"] = 0, ["string"] = "4.4.stable.mono" };
	public static bool HasSingleton(StringName name) => Singletons.ContainsKey(name.ToString());
	public static GodotObject? GetSingleton(StringName name) => Singletons.GetValueOrDefault(name.ToString());
	public static void RegisterSingleton(StringName name, GodotObject instance) => Singletons[name.ToString()] = instance;
	public static void UnregisterSingleton(StringName name) => Singletons.Remove(name.ToString());
}

public static partial class Time {
	private static readonly Stopwatch Clock = Stopwatch.StartNew();

	public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
	public static ulong GetTicksUsec() => (ulong)(Clock.ElapsedTicks * 1_000_000.0 / Stopwatch.Frequency);
	public static double GetUnixTimeFromSystem() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
	public static string GetDatetimeStringFromSystem(bool utc = false, bool useSpace = false) =>
		(utc ? DateTime.UtcNow : DateTime.Now).ToString(useSpace ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-ddTHH:mm:ss");
	public static string GetTimeStringFromSystem(bool utc = false) => (utc ? DateTime.UtcNow : DateTime.Now).ToString("HH:mm:ss");
	public static string GetDateStringFromSystem(bool utc = false) => (utc ? DateTime.UtcNow : DateTime.Now).ToString("yyyy-MM-dd");
}

public static partial class GD {
	private static Random _random = new();

	public static void Print(params object?[] what) => Console.WriteLine(string.Concat(what.Select(Str)));
	public static void PrintRich(params object?[] what) => Print(what);
	public static void PrintErr(params object?[] what) => Console.Error.WriteLine(string.Concat(what.Select(Str)));
	public static void PrintS(params object?[] what) => Console.WriteLine(string.Join(' ', what.Select(Str)));
	public static void PushError(params object?[] what) => Console.Error.WriteLine("ERROR: " + string.Concat(what.Select(Str)));
	public static void PushWarning(params object?[] what) => Console.Error.WriteLine("WARNING: " + string.Concat(what.Select(Str)));
	public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path)!;
	public static Resource? Load(string path) => ResourceLoader.Load(path);
	/// <summary>
	/// The seed is cast to int and passed to System.Random, so the same seed gives a different
	/// sequence from Godot's generator.
	/// </summary>
	public static void Seed(ulong seed) => _random = new Random((int)seed);
	public static void Randomize() => _random = new Random();
	public static float Randf() => (float)_random.NextDouble();
	public static uint Randi() => (uint)_random.NextInt64(0, uint.MaxValue + 1L);
	public static double RandRange(double from, double to) => from + _random.NextDouble() * (to - from);
	public static int RandRange(int from, int to) => _random.Next(from, to + 1);
	public static double Randfn(double mean, double deviation) {
		double u1 = 1.0 - _random.NextDouble(), u2 = _random.NextDouble();
		return mean + deviation * Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Sin(2.0 * Math.PI * u2);
	}
	private static string Str(object? o) => o switch {
		null => "<null>",
		bool b => b ? "true" : "false",
		IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
		_ => o.ToString() ?? string.Empty,
	};
}

/// <summary>The project's settings and its two roots: res:// (the folder of project.godot) and user://.</summary>
public static partial class ProjectSettings {
	private static readonly Dictionary<string, Variant> Settings = new();

	/// <summary>The folder res:// maps to; set by the host.</summary>
	public static string ResourceRoot { get; set; } = Directory.GetCurrentDirectory();

	/// <summary>The folder user:// maps to; by default the per-user data folder of the application.</summary>
	public static string UserDataDir { get; set; } = Path.Combine(
		Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg ? xdg
			: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share"),
		"godot", "app_userdata", "ButlersMansion");

	public static string GlobalizePath(string path) {
		if (path.StartsWith("res://", StringComparison.Ordinal)) return Path.Combine(ResourceRoot, path[6..]);
		if (path.StartsWith("user://", StringComparison.Ordinal)) {
			Directory.CreateDirectory(UserDataDir);
			return Path.Combine(UserDataDir, path[7..]);
		}
		return path;
	}

	public static string LocalizePath(string path) {
		string full = Path.GetFullPath(path);
		string root = Path.GetFullPath(ResourceRoot);
		return full.StartsWith(root, StringComparison.Ordinal) ? "res://" + Path.GetRelativePath(root, full).Replace('\\', '/') : path;
	}

	public static bool HasSetting(string name) => Settings.ContainsKey(name);
	public static Variant GetSetting(string name, Variant defaultValue = default) => Settings.TryGetValue(name, out var v) ? v : defaultValue;
	public static void SetSetting(string name, Variant value) => Settings[name] = value;
}

/// <summary>The display: a window whose state is kept and read back; "headless" under --headless.</summary>
public static partial class DisplayServer {
	public enum WindowMode { Windowed, Minimized, Maximized, Fullscreen, ExclusiveFullscreen }
	public enum VSyncMode { Disabled, Enabled, Adaptive, Mailbox }
	public enum MouseMode { Visible, Hidden, Captured, Confined, ConfinedHidden }
	public enum CursorShape { Arrow, Ibeam, PointingHand, Cross, Wait, Busy, Drag, CanDrop, Forbidden, Vsize, Hsize, Bdiagsize, Fdiagsize, Move, Vsplit, Hsplit, Help }
	public enum Feature { Subwindows, Touchscreen, Mouse, MouseWarp, Clipboard, VirtualKeyboard, CursorShape, CustomCursorShape, DialogInput, Ime, WindowTransparency, Hidpi, Icon, NativeIcon, Orientation, SwapBuffers, Screen = 16 }
	public enum WindowFlags { ResizeDisabled, Borderless, AlwaysOnTop, Transparent, NoFocus, Popup, ExtendToTitle, MousePassthrough }

	public const int ScreenOfMainWindow = -1;
	public const int ScreenPrimary = -2;
	public const int MainWindowId = 0;

	private static WindowMode _mode;
	private static VSyncMode _vsync = VSyncMode.Enabled;
	private static Vector2I _position;
	private static int _screen;
	private static string _clipboard = string.Empty;
	private static readonly Dictionary<WindowFlags, bool> Flags = new();

	public static string GetName() =>
		OS.GetCmdlineArgs().Contains("--headless") || OS.GetCmdlineUserArgs().Contains("--headless") ? "headless" : "X11";

	/// <summary>
	/// Every feature reads as supported unless the display is headless, while Godot answers feature
	/// by feature for the real display server.
	/// </summary>
	public static bool HasFeature(Feature feature) => GetName() != "headless";
	public static int GetPrimaryScreen() => 0;
	public static int GetScreenCount() => 1;
	/// <summary>
	/// Screen size, usable area, refresh rate, DPI and scale are fixed values that ignore the
	/// screen argument, unlike Godot, which queries the actual monitor.
	/// </summary>
	public static Vector2I ScreenGetSize(int screen = ScreenOfMainWindow) => new(1920, 1080);
	public static Vector2I ScreenGetPosition(int screen = ScreenOfMainWindow) => Vector2I.Zero;
	public static Rect2I ScreenGetUsableRect(int screen = ScreenOfMainWindow) => new(0, 0, 1920, 1040);
	public static float ScreenGetRefreshRate(int screen = ScreenOfMainWindow) => 60f;
	public static int ScreenGetDpi(int screen = ScreenOfMainWindow) => 96;
	public static float ScreenGetScale(int screen = ScreenOfMainWindow) => 1f;

	public static void WindowSetMode(WindowMode mode, int windowId = MainWindowId) => _mode = mode;
	public static WindowMode WindowGetMode(int windowId = MainWindowId) => _mode;
	public static void WindowSetVsyncMode(VSyncMode mode, int windowId = MainWindowId) => _vsync = mode;
	public static VSyncMode WindowGetVsyncMode(int windowId = MainWindowId) => _vsync;
	public static void WindowSetSize(Vector2I size, int windowId = MainWindowId) {
		if (SceneTree.Current is { } tree) tree.Root.Size = size;
	}
	public static Vector2I WindowGetSize(int windowId = MainWindowId) => SceneTree.Current?.Root.Size ?? new Vector2I(1152, 648);
	public static void WindowSetPosition(Vector2I position, int windowId = MainWindowId) => _position = position;
	public static Vector2I WindowGetPosition(int windowId = MainWindowId) => _position;
	public static void WindowSetCurrentScreen(int screen, int windowId = MainWindowId) => _screen = screen;
	public static int WindowGetCurrentScreen(int windowId = MainWindowId) => _screen;
	/// <summary>
	/// The title is discarded, and so are the minimum size, foreground request and cursor shape
	/// below, while Godot applies each to the window.
	/// </summary>
	public static void WindowSetTitle(string title, int windowId = MainWindowId) { }
	public static void WindowSetMinSize(Vector2I size, int windowId = MainWindowId) { }
	public static void WindowSetFlag(WindowFlags flag, bool enabled, int windowId = MainWindowId) => Flags[flag] = enabled;
	public static bool WindowGetFlag(WindowFlags flag, int windowId = MainWindowId) => Flags.GetValueOrDefault(flag);
	public static void WindowMoveToForeground(int windowId = MainWindowId) { }
	public static void ClipboardSet(string clipboard) => _clipboard = clipboard;
	public static string ClipboardGet() => _clipboard;
	public static void CursorSetShape(CursorShape shape) { }
	public static void MouseSetMode(MouseMode mode) => Input.MouseMode = (Input.MouseModeEnum)mode;
	public static MouseMode MouseGetMode() => (MouseMode)Input.MouseMode;
}
