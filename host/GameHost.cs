using System.Diagnostics;
using Godot;

namespace ButlersMansion.Host;

/// <summary>
/// Does the engine's part of starting the game: hands the arguments to OS, sets res:// to the
/// folder of project.godot, adds each autoload under the root in order, then the main scene, and
/// steps frames until the game quits.
/// </summary>
public sealed class GameHost {
	public const double FrameSeconds = 1.0 / 60.0;

	public SceneTree Tree { get; }

	private GameHost(SceneTree tree) => Tree = tree;

	/// <summary>Builds the tree from project.godot: arguments before "--" are the engine's, after it the user's.</summary>
	public static GameHost Start(string[] args, string? projectDir = null) {
		HandOffArguments(args);
		ProjectSettings.ResourceRoot = projectDir ?? FindProjectDir();
		var project = new ConfigFile();
		var loaded = project.Load("res://project.godot");
		if (loaded != Error.Ok) throw new InvalidOperationException($"Cannot read project.godot ({loaded}).");

		var host = new GameHost(new SceneTree());
		if (project.HasSection("autoload")) {
			foreach (var name in project.GetSectionKeys("autoload")) {
				string path = project.GetValue("autoload", name).AsString().TrimStart('*');
				if (Instantiate(path) is not { } node) {
					Console.WriteLine($"[Host] Autoload '{name}' ({path}) is not in the build yet; skipped.");
					continue;
				}
				node.Name = name;
				host.Tree.Root.AddChild(node);
			}
		}
		string mainScene = project.GetValue("application", "run/main_scene", "").AsString();
		if (mainScene.Length > 0 && Instantiate(mainScene) is { } scene) {
			host.Tree.Root.AddChild(scene);
			host.Tree.CurrentScene = scene;
		}
		return host;
	}

	/// <summary>Hands the command line to OS: before "--" the engine's arguments, after it the user's.</summary>
	public static void HandOffArguments(string[] args) {
		int split = Array.IndexOf(args, "--");
		OS.SetCmdlineArgs(split < 0 ? args : args[..split], split < 0 ? Array.Empty<string>() : args[(split + 1)..]);
	}

	/// <summary>A script path makes the class named like the file; a scene path instantiates the scene.</summary>
	private static Node? Instantiate(string path) =>
		path.EndsWith(".cs", StringComparison.Ordinal)
			? ResourceLoader.Load<CSharpScript>(path)?.New().AsGodotObject() as Node
			: ResourceLoader.Load<PackedScene>(path)?.Instantiate();

	private static string FindProjectDir() {
		foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory }) {
			for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
				if (File.Exists(Path.Combine(dir.FullName, "project.godot"))) return dir.FullName;
		}
		throw new FileNotFoundException("project.godot not found above the current folder.");
	}

	/// <summary>Steps frames at 60 per second until the game quits; returns its exit code.</summary>
	public int Run() {
		Console.CancelKeyPress += (_, e) => { e.Cancel = true; Tree.Quit(); };
		var clock = Stopwatch.StartNew();
		double next = 0;
		int frames = 0;
		double fpsWindowStart = 0;
		while (!Tree.QuitRequested) {
			Tree.Step(FrameSeconds);
			frames++;
			double now = clock.Elapsed.TotalSeconds;
			if (now - fpsWindowStart >= 1.0) {
				Engine.FramesPerSecond = frames / (now - fpsWindowStart);
				frames = 0;
				fpsWindowStart = now;
			}
			next += FrameSeconds;
			double wait = next - clock.Elapsed.TotalSeconds;
			if (wait > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(wait));
			else if (wait < -1) next = clock.Elapsed.TotalSeconds;
		}
		Shutdown();
		return Tree.ExitCode;
	}

	/// <summary>Takes the nodes out of the tree (their _ExitTree runs) as the engine does on quit.</summary>
	public void Shutdown() {
		foreach (var child in Tree.Root.GetChildren().Reverse()) child.Free();
		SceneTree.FlushDeferred();
	}
}
