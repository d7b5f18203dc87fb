/*
 * Checks the packet layer in two stages. First, the descriptor catalog validates and a toast
 * packet survives encode and decode with its id as the first byte. Then a PacketBus and
 * PacketRouter wired to a loopback server deliver a good chat request to its handler and
 * disconnect a client after a run of bad payloads. Loopback traffic moves only when network.Pump
 * runs, so every send is followed by a pump before anything is checked.
 */
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Network.Transport;
using Godot;

namespace ButlersMansion.Tests;

/// <summary>Packet encoding, the descriptor catalog and the bus's inbound policy over the loopback transport.</summary>
public class ProtocolTests {
	[Fact]
	public void Every_packet_id_has_one_consistent_descriptor_and_packets_round_trip() {
		var validation = PacketDescriptorCatalog.Validate();
		// The failure message joins every list the validation reports, so a failing run names the
		// offending ids and types.
		Assert.True(validation.IsValid, string.Join("; ", validation.MissingIds.Select(i => i.ToString())
			.Concat(validation.InvalidTypes).Concat(validation.MismatchedMetadata).Concat(validation.DuplicateTypes).Concat(validation.InvalidDescriptors)));

		var sent = new ToastNotificationPacket { Title = "Hi", Message = "there", DurationSeconds = 2.5f, Position = 3, IconPath = "res://x.png" };
		byte[] data = PacketCodec.Encode(sent);
		// The encoded packet starts with its descriptor id, and Decode reads that byte to choose
		// the packet type.
		Assert.Equal((byte)PacketDescriptorCatalog.Resolve(sent).Id, data[0]);
		var back = Assert.IsType<ToastNotificationPacket>(PacketCodec.Decode(data));
		Assert.Equal((sent.Title, sent.Message, sent.DurationSeconds, sent.Position, sent.IconPath), (back.Title, back.Message, back.DurationSeconds, back.Position, back.IconPath));
	}

	[Fact]
	public void The_server_routes_good_packets_and_drops_a_peer_after_repeated_bad_ones() {
		var tree = TestSetup.NewTree();
		var network = new LoopbackNetwork();
		var server = new LoopbackNetTransport();
		server.StartServer(new LoopbackListenTarget(network, "s"), 4);
		var bus = new PacketBus { ExposeAsInstance = false };
		tree.Root.AddChild(bus);
		bus.Configure(server);
		var router = new PacketRouter { ExposeAsInstance = false };
		tree.Root.AddChild(router);
		router.Configure(bus);
		var chats = new List<(int, ChatSendRequestPacket)>();
		router.OnServer<ChatSendRequestPacket>(this, (peer, packet) => chats.Add((peer, packet)));
		var client = new LoopbackNetTransport();
		client.StartClient(new LoopbackConnectionTarget(network, "s"));
		network.Pump();

		client.SendPacketToServer(new ChatSendRequestPacket { Body = "hello" });
		network.Pump();
		Assert.Equal("hello", Assert.Single(chats).Item2.Body);

		// Wrong direction, oversized, unknown id and empty payloads never reach handlers; the fourth drops the peer.
		var voice = PacketDescriptorCatalog.Resolve(typeof(VoiceFrameRequestPacket));
		var bad = new[] {
			PacketCodec.Encode(new ToastNotificationPacket { Title = "x" }),
			new byte[] { (byte)voice.Id }.Concat(new byte[voice.MaxBytes]).ToArray(),
			new byte[] { 255, 1, 2 },
			System.Array.Empty<byte>(),
		};
		// After the first three bad payloads the client is still active; the empty fourth one is
		// accepted by the transport but leads the server to drop the peer.
		foreach (var payload in bad[..3]) client.TrySendRawToServer(payload, TransportDeliveryMode.Reliable);
		network.Pump();
		Assert.True(client.IsActive);
		Assert.True(client.TrySendRawToServer(bad[3], TransportDeliveryMode.Reliable).Succeeded);
		network.Pump();
		// The frame step lets the bus act on what it received; the following pump delivers the
		// resulting disconnect, after which the chat handler has still run only once.
		tree.StepFrames(1);
		network.Pump();
		Assert.Single(chats);
		Assert.Empty(server.ConnectedPeerIds);
	}
}
