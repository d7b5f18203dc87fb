/*
 * Runs the client side of a session: on entering the scene tree it builds a handshake request with
 * the display name and lobby password, adds a Steam auth ticket when the transport is
 * Steam-authenticated, and sends it to the server. The ticket is kept in a field so it can be
 * disposed when the node leaves the tree or when a new ticket replaces it. A failure while
 * building or sending logs a warning, records the last error and disconnects the transport.
 */
using System;
using System.Threading.Tasks;
using Godot;
using ButlersMansion.Core.Logging;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Network.Transport;
using ButlersMansion.Platform.Steam;

namespace ButlersMansion.Sessions;

public partial class ClientSession : Session
{
	public override bool IsServer => false;

	public string DisplayName { get; init; } = "Player";
	public string LobbyPassword { get; init; } = string.Empty;

	private SteamAuthTicket _steamAuthTicket;

	public override void _Ready()
	{
		base._Ready();
		// The task is discarded because building and sending errors are caught and handled inside
		// SendHandshakeAsync.
		_ = SendHandshakeAsync();
	}

	public override void _ExitTree()
	{
		_steamAuthTicket?.Dispose();
		_steamAuthTicket = null;
		base._ExitTree();
	}

	private async Task SendHandshakeAsync()
	{
		try
		{
			var packet = await BuildHandshakePacketAsync();
			// The node may have left the tree during the await; the ticket is then released and
			// nothing is sent.
			if (!IsInsideTree())
			{
				_steamAuthTicket?.Dispose();
				_steamAuthTicket = null;
				return;
			}

			string transportName = Services.Transport.GetType().Name;
			// The Steam wording is used only when the transport is Steam-authenticated and the
			// packet has a nonzero Steam id.
			if (Services.Transport is ISteamAuthenticatedTransport
				&& packet.SteamId != 0)
			{
				Log.Info("Session",
					$"Sending Steam-authenticated handshake as '{packet.SteamPersonaName}' ({packet.SteamId}) via {transportName}");
			}
			else
			{
				Log.Info("Session", $"Sending handshake request as '{packet.DisplayName}' via {transportName}");
			}

			var result = Services.Transport.TrySendPacketToServer(packet);
			if (result.Succeeded)
				Log.Info("Session", $"Handshake request sent ({result.SizeBytes} byte(s))");
		}
		catch (Exception e)
		{
			Log.Warn("Session", "Handshake request failed: " + e.Message);
			Services.AppCallbacks.SetLastError("Handshake failed: " + e.Message);
			Services.Transport.Disconnect();
		}
	}

	private async Task<HandshakeRequestPacket> BuildHandshakePacketAsync()
	{
		var packet = new HandshakeRequestPacket
		{
			DisplayName = DisplayName,
			LobbyPassword = LobbyPassword,
		};

		if (Services.Transport is not ISteamAuthenticatedTransport)
			return packet;

		// Releases any earlier ticket before a new one replaces it.
		_steamAuthTicket?.Dispose();
		_steamAuthTicket = await Services.SteamAuth.CreateSessionTicketAsync(5d);
		// Without a ticket, the packet still carries the local Steam id and persona name but no
		// ticket data.
		if (_steamAuthTicket == null)
		{
			Log.Warn("Session",
				"Steam relay handshake will be rejected because no auth ticket was available");
			packet.SteamId = Services.SteamAuth.LocalSteamId;
			packet.SteamPersonaName = Services.SteamAuth.LocalPersonaName;
			return packet;
		}

		packet.SteamId = _steamAuthTicket.SteamId;
		packet.SteamPersonaName = _steamAuthTicket.PersonaName;
		packet.SteamAuthTicket = _steamAuthTicket.Data;
		return packet;
	}
}
