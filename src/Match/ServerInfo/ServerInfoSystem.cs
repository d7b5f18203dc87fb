/*
 * Replicates server metadata to clients. On the server, _Ready fills Info from the runtime
 * settings, and WriteSnapshot serializes it with MessagePack. On clients, ReadSnapshot replaces
 * Info and raises Changed so listeners can refresh.
 */
using System;
using Godot;
using MessagePack;
using MessagePack.Resolvers;
using ButlersMansion.Sessions;

namespace ButlersMansion.Match.ServerInfo;

[MessagePackObject]
public sealed class ServerInfoState
{
	public static ServerInfoState Empty { get; } = new();

	[Key(0)] public string Name { get; set; } = "Butler's Mansion";
	[Key(1)] public string Description { get; set; } = string.Empty;
	[Key(2)] public string BindAddress { get; set; } = string.Empty;
	[Key(3)] public int Port { get; set; }
	[Key(4)] public int MaxPlayers { get; set; }
}

/// <summary>
/// Lightweight replicated server metadata so clients can show persistent join info in overlays.
/// </summary>
public partial class ServerInfoSystem : MatchSystem, ISnapshotContributor
{
	/// <summary>
	/// These options apply MessagePack's untrusted-data limits to deserialization, since snapshot
	/// bytes arrive over the network.
	/// </summary>
	private static readonly MessagePackSerializerOptions MsgPackOpts = StandardResolver.Options.WithSecurity(MessagePackSecurity.UntrustedData);

	public ServerInfoState Info { get; private set; } = ServerInfoState.Empty;

	public string SnapshotKey => "server_info";
	public int SnapshotOrder => 7;

	public event Action? Changed;

	public override void _Ready()
	{
		// Clients keep Empty until their first snapshot arrives.
		if (!Services.Transport.IsServer)
			return;

		var runtime = Services.Runtime;
		Info = new ServerInfoState
		{
			Name = runtime.ServerName,
			Description = runtime.ServerDescription,
			BindAddress = runtime.BindAddress,
			Port = runtime.Port,
			MaxPlayers = runtime.MaxPlayers,
		};
	}

	public byte[] WriteSnapshot()
		=> MessagePackSerializer.Serialize(Info, MsgPackOpts);

	public void ReadSnapshot(byte[] data)
	{
		// Each snapshot replaces Info wholesale; Changed fires after the swap, so handlers read
		// the new state.
		Info = MessagePackSerializer.Deserialize<ServerInfoState>(data, MsgPackOpts);
		Changed?.Invoke();
	}
}
