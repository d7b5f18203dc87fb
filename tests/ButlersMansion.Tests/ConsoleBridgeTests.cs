/*
 * Starts a real host from command-line arguments and drives the "server <cmd>" console command.
 * The first test runs a dedicated server on a free UDP port and connects a bare client stack to it
 * (transport, packet bus and router, wired in that order). The client sends console requests and
 * collects the responses by sequence number, which shows the server's rate and length limits and
 * the server-side log line. The second test checks that on a listen host the command runs in the
 * same process. Each test shuts its host down in finally, after stepping one frame.
 */
using ButlersMansion.Core.DebugConsole;
using ButlersMansion.Host;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Network.Transport;
using Godot;

namespace ButlersMansion.Tests;

/// <summary>The "server &lt;cmd&gt;" console command of ConsoleNetworkBridge, from the host start.</summary>
public class ConsoleBridgeTests {
	[Fact]
	public void A_dedicated_server_runs_a_client_command_and_checks_length_and_rate() {
		// Starts a new scene tree, so no state from another test is carried over.
		TestSetup.NewTree();
		int port = Waiting.FreeUdpPort();
		var host = GameHost.Start(new[] { "--headless", "--server", "--port", port.ToString() }, TestSetup.ProjectDir);
		try {
			// A bare client: transport, bus and router as a session has them.
			var transport = new NetTransport { Name = "Client", ExposeAsInstance = false };
			host.Tree.Root.AddChild(transport);
			var bus = new PacketBus { Name = "ClientBus", ExposeAsInstance = false };
			host.Tree.Root.AddChild(bus);
			// The bus sends and receives over the transport, and the router dispatches the bus's
			// packets, so each part is configured with the one below it.
			bus.Configure(transport);
			var router = new PacketRouter { Name = "ClientRouter", ExposeAsInstance = false };
			host.Tree.Root.AddChild(router);
			router.Configure(bus);
			var replies = new List<ConsoleCommandResponsePacket>();
			// The reply handler is registered before connecting, so no response arrives unhandled.
			router.OnClient<ConsoleCommandResponsePacket>(this, replies.Add);
			bool connected = false;
			transport.ConnectedToServer += () => connected = true;
			transport.StartClient(new IpConnectionTarget("127.0.0.1", port));
			host.Tree.StepUntil(() => connected);

			transport.SendPacketToServer(new ConsoleCommandRequestPacket { Sequence = 1, Command = "echo from afar" });
			// Sent immediately after the first, so it is refused by the rate limit; its sequence
			// number is still echoed back.
			transport.SendPacketToServer(new ConsoleCommandRequestPacket { Sequence = 2, Command = "echo again" });
			host.Tree.StepUntil(() => replies.Count == 2);
			Assert.Equal((1u, true, "from afar"), (replies[0].Sequence, replies[0].Success, replies[0].Lines.Single()));
			Assert.Equal((2u, false, "server: command rate limit exceeded."), (replies[1].Sequence, replies[1].Success, replies[1].Lines.Single()));
			// The server logs a command from a remote peer prefixed with "peer <id>> ".
			Assert.Contains(ConsoleService.Instance.Entries, e => e.Message == "peer 1> echo from afar");

			// Waits before the next pair, so those requests are judged on length and content
			// rather than rate.
			System.Threading.Thread.Sleep(300);
			// 5 + 600 = 605 characters, which is over the 512 limit.
			transport.SendPacketToServer(new ConsoleCommandRequestPacket { Sequence = 3, Command = "echo " + new string('x', 600) });
			// "clear" sent from a client fails on the server.
			transport.SendPacketToServer(new ConsoleCommandRequestPacket { Sequence = 4, Command = "clear" });
			host.Tree.StepUntil(() => replies.Count == 4);
			Assert.Equal("server: command exceeds 512 characters.", replies[2].Lines.Single());
			Assert.False(replies[3].Success);

			// On the server itself the command runs locally.
			var local = ConsoleService.Instance.ExecuteCommand("server echo here", ConsoleCommandOrigin.Local, -1, isServer: false);
			Assert.Equal("here", Assert.Single(local.Lines));
		} finally {
			host.Tree.StepFrames(1);
			host.Shutdown();
		}
	}

	[Fact]
	public void On_a_listen_host_the_server_command_runs_locally() {
		TestSetup.NewTree();
		var host = GameHost.Start(new[] { "--listen-host", "--no-steam" }, TestSetup.ProjectDir);
		try {
			host.Tree.StepFrames(5);
			var result = ConsoleService.Instance.ExecuteCommand("server echo here", ConsoleCommandOrigin.Local, -1, isServer: false);
			Assert.Equal("here", Assert.Single(result.Lines));
			// The command is tokenized again there; a quoted argument stays one.
			result = ConsoleService.Instance.ExecuteCommand("server echo \"over  here\"", ConsoleCommandOrigin.Local, -1, isServer: false);
			Assert.Equal("over  here", Assert.Single(result.Lines));
		} finally {
			host.Tree.StepFrames(1);
			host.Shutdown();
		}
	}
}
