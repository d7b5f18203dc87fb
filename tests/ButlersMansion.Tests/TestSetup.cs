using ButlersMansion.Host;
using Godot;

// The engine's singletons (the tree, Input, InputMap, OS arguments) are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ButlersMansion.Tests;

/// <summary>Builds trees as the host does, on the repository's project.godot.</summary>
internal static class TestSetup {
	public static readonly string ProjectDir = FindProjectDir();

	/// <summary>A fresh tree with the command line handed off as the host does, res:// at the repo
	/// and user:// in a new temporary folder.</summary>
	public static SceneTree NewTree(params string[] args) {
		GameHost.HandOffArguments(args);
		ProjectSettings.ResourceRoot = ProjectDir;
		ProjectSettings.UserDataDir = Path.Combine(Path.GetTempPath(), "bm-tests", Guid.NewGuid().ToString("N"));
		Input.ReleaseAll();
		return new SceneTree();
	}

	public static void StepFrames(this SceneTree tree, int frames) {
		for (int i = 0; i < frames; i++) tree.Step(GameHost.FrameSeconds);
	}

	private static string FindProjectDir() {
		for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
			if (File.Exists(Path.Combine(dir.FullName, "project.godot"))) return dir.FullName;
		throw new FileNotFoundException("project.godot not found");
	}
}

internal static class Waiting {
	/// <summary>Steps frames (with a short sleep for real sockets) until the condition holds; fails after the timeout.</summary>
	public static void StepUntil(this SceneTree tree, Func<bool> condition, double timeoutSeconds = 10) {
		var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
		while (!condition()) {
			Assert.True(DateTime.UtcNow < deadline, "timed out waiting");
			tree.Step(ButlersMansion.Host.GameHost.FrameSeconds);
			System.Threading.Thread.Sleep(2);
		}
	}

	public static int FreeUdpPort() {
		using var probe = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
		return ((System.Net.IPEndPoint)probe.Client.LocalEndPoint!).Port;
	}
}
