using ButlersMansion.App;
using ButlersMansion.Host;
using Godot;

namespace ButlersMansion.Tests;

public class HostStartTests {
	[Fact]
	public void The_host_adds_the_autoloads_of_project_godot_in_order() {
		TestSetup.NewTree();
		var host = GameHost.Start(new[] { "--headless", "--server", "--port", "0" }, TestSetup.ProjectDir);
		try {
			var root = host.Tree.Root;
			var bootstrap = root.GetNode<AppBootstrap>("AppBootstrap");
			Assert.Equal(AppMode.Server, bootstrap.Mode);
			Assert.Same(bootstrap, root.GetChild(0));
			host.Tree.StepFrames(3);
			Assert.False(host.Tree.QuitRequested);
		} finally {
			host.Shutdown();
		}
	}
}
