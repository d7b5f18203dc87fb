/*
 * Exercises the transports through the INetTransport events gathered by Recorder. The cases are:
 * the ENet NetTransport on a free local UDP port, covering admission, routing, capacity and id
 * reuse; refusal of a bound port; the loopback transport under the same contract; and the
 * NetworkTickService rate. ENet tests step the scene tree until recorded events appear. Loopback
 * tests assert right after each network.Pump, because delivery happens only there.
 */
using ButlersMansion.Network.Tick;
using ButlersMansion.Network.Transport;
using Godot;

namespace ButlersMansion.Tests;

/// <summary>The ENet transport on 127.0.0.1, the in-process loopback transport and the network tick.</summary>
public class TransportTests {
	/// <summary>
	/// Collects every event a transport raises and decodes payloads as UTF-8, so sent and received
	/// data compare as strings.
	/// </summary>
	private sealed class Recorder {
		public readonly List<int> Connected = new();
		public readonly List<int> Disconnected = new();
		public readonly List<(int Peer, string Text)> ServerReceived = new();
		public readonly List<string> ClientReceived = new();
		public bool ClientConnected;
		public bool ClientDisconnected;

		public void Watch(INetTransport transport) {
			transport.PeerConnected += Connected.Add;
			transport.PeerDisconnected += Disconnected.Add;
			transport.ServerPacketReceived += (peer, data) => ServerReceived.Add((peer, System.Text.Encoding.UTF8.GetString(data)));
			transport.ClientPacketReceived += data => ClientReceived.Add(System.Text.Encoding.UTF8.GetString(data));
			transport.ConnectedToServer += () => ClientConnected = true;
			transport.DisconnectedFromServer += () => ClientDisconnected = true;
		}
	}

	private static byte[] Bytes(string text) => System.Text.Encoding.UTF8.GetBytes(text);

	/// <summary>
	/// Transports are children of the tree root, so stepping the tree drives them.
	/// </summary>
	private static NetTransport AddTransport(SceneTree tree, string name) {
		var transport = new NetTransport { Name = name, ExposeAsInstance = false };
		tree.Root.AddChild(transport);
		return transport;
	}

	[Fact]
	public void A_udp_server_admits_clients_by_id_and_delivers_packets_both_ways() {
		var tree = TestSetup.NewTree();
		int port = Waiting.FreeUdpPort();
		var server = AddTransport(tree, "Server");
		var serverLog = new Recorder();
		serverLog.Watch(server);
		Assert.Equal(Error.Ok, server.StartServer(new IpListenTarget("127.0.0.1", port), 2));

		var clients = new[] { AddTransport(tree, "A"), AddTransport(tree, "B") };
		var clientLogs = clients.Select(_ => new Recorder()).ToArray();
		for (int i = 0; i < clients.Length; i++) {
			clientLogs[i].Watch(clients[i]);
			Assert.Equal(Error.Ok, clients[i].StartClient(new IpConnectionTarget("127.0.0.1", port)));
			// Clients connect one at a time so the server hands out ids in join order, 1 then 2.
			int expected = i + 1;
			tree.StepUntil(() => clientLogs[expected - 1].ClientConnected && serverLog.Connected.Count == expected);
		}
		Assert.Equal(new[] { 1, 2 }, serverLog.Connected);

		// Client B, peer 2, sends hello. The server sends to peer 1 only and then broadcasts, so A
		// receives two messages and B one.
		Assert.True(clients[1].TrySendRawToServer(Bytes("hello"), TransportDeliveryMode.Reliable).Succeeded);
		Assert.True(server.TrySendRaw(1, Bytes("to one"), TransportDeliveryMode.Reliable).Succeeded);
		Assert.True(server.TryBroadcastRaw(Bytes("all"), TransportDeliveryMode.Reliable).Succeeded);
		tree.StepUntil(() => serverLog.ServerReceived.Count == 1 && clientLogs[0].ClientReceived.Count == 2 && clientLogs[1].ClientReceived.Count == 1);
		Assert.Equal((2, "hello"), serverLog.ServerReceived[0]);
		Assert.Equal(new[] { "to one", "all" }, clientLogs[0].ClientReceived);

		// A third client is refused while the server is full; a freed id is handed out again.
		var extra = AddTransport(tree, "C");
		var extraLog = new Recorder();
		extraLog.Watch(extra);
		extra.StartClient(new IpConnectionTarget("127.0.0.1", port));
		tree.StepUntil(() => extraLog.ClientDisconnected);
		Assert.Equal(2, serverLog.Connected.Count);

		// After A, id 1, leaves, the extra client reconnects and is given id 1 again as the third
		// connection event.
		clients[0].Disconnect();
		tree.StepUntil(() => serverLog.Disconnected.Contains(1));
		extra.Disconnect();
		extra.StartClient(new IpConnectionTarget("127.0.0.1", port));
		tree.StepUntil(() => serverLog.Connected.Count == 3);
		Assert.Equal(1, serverLog.Connected[2]);

		foreach (var node in tree.Root.GetChildren()) node.Free();
	}

	[Fact]
	public void A_port_already_bound_is_refused() {
		var tree = TestSetup.NewTree();
		int port = Waiting.FreeUdpPort();
		var first = AddTransport(tree, "First");
		var second = AddTransport(tree, "Second");

		Assert.Equal(Error.Ok, first.StartServer(new IpListenTarget("127.0.0.1", port), 4));
		// A second server on the same port returns an error and stays inactive.
		Assert.NotEqual(Error.Ok, second.StartServer(new IpListenTarget("127.0.0.1", port), 4));
		Assert.False(second.IsActive);

		first.Free();
		second.Free();
	}

	[Fact]
	public void The_loopback_transport_keeps_the_same_contract() {
		var network = new LoopbackNetwork();
		var server = new LoopbackNetTransport();
		var serverLog = new Recorder();
		serverLog.Watch(server);
		Assert.Equal(Error.Ok, server.StartServer(new LoopbackListenTarget(network, "lobby"), 1));
		var client = new LoopbackNetTransport();
		var clientLog = new Recorder();
		clientLog.Watch(client);

		Assert.Equal(Error.Ok, client.StartClient(new LoopbackConnectionTarget(network, "lobby")));
		// With a limit of one peer a second client is refused, as is a client naming a lobby with
		// no server.
		Assert.NotEqual(Error.Ok, new LoopbackNetTransport().StartClient(new LoopbackConnectionTarget(network, "lobby")));
		Assert.NotEqual(Error.Ok, new LoopbackNetTransport().StartClient(new LoopbackConnectionTarget(network, "nobody")));
		network.Pump();
		Assert.True(clientLog.ClientConnected);
		Assert.Equal(new[] { 1 }, serverLog.Connected);

		client.TrySendRawToServer(Bytes("up"), TransportDeliveryMode.Reliable);
		// Neither message is delivered before Pump, whatever its delivery mode.
		server.TrySendRaw(1, Bytes("down"), TransportDeliveryMode.Unreliable);
		Assert.Empty(serverLog.ServerReceived);
		network.Pump();
		Assert.Equal((1, "up"), Assert.Single(serverLog.ServerReceived));
		Assert.Equal("down", Assert.Single(clientLog.ClientReceived));

		client.Disconnect();
		network.Pump();
		Assert.Equal(new[] { 1 }, serverLog.Disconnected);

		// A deferred kick lets a packet sent just before it reach the client.
		Assert.Equal(Error.Ok, client.StartClient(new LoopbackConnectionTarget(network, "lobby")));
		network.Pump();
		server.TrySendRaw(1, Bytes("bye"), TransportDeliveryMode.Reliable);
		server.DisconnectPeer(1);
		network.Pump();
		Assert.Equal("bye", clientLog.ClientReceived.Last());
		Assert.Equal(new[] { 1, 1 }, serverLog.Disconnected);
	}

	[Fact]
	public void The_tick_runs_at_30_hz_and_catches_up_at_most_five_ticks_a_frame() {
		var tree = TestSetup.NewTree();
		var tick = new NetworkTickService();
		tree.Root.AddChild(tick);
		int ticks = 0;
		tick.Tick += () => ticks++;

		// Sixty frames yield 29 or 30 ticks, and CurrentTick equals the number of Tick events
		// raised.
		tree.StepFrames(60);
		Assert.InRange(ticks, 29, 30);
		Assert.Equal((ulong)ticks, tick.CurrentTick);

		ticks = 0;
		// A one-second step would cover 30 ticks at 30 Hz, but catch-up is limited, so exactly
		// five ticks run.
		tree.Step(1.0);
		Assert.Equal(5, ticks);
		tick.Free();
	}
}
