/*
 * Keeps the match roster on both ends of the connection. The server admits peers through a
 * handshake, holds ready, alive, leader and role state, and pushes the whole roster to every peer
 * when it changes; clients only replace their copy from those packets and from role grants. _Ready
 * picks the side once and registers either the server handlers (handshake, set-ready, disconnect,
 * Steam auth responses) or the client handlers, and _ExitTree removes them. The broadcast state
 * packet also serves as the late-joiner snapshot, while roles travel privately to each peer and
 * never appear in it. List order is join order and decides leadership.
 */
namespace ButlersMansion.Match.Players;

using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using MessagePack;
using ButlersMansion.Core.Logging;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Roles;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Network.Transport;
using ButlersMansion.Platform.Steam;
using ButlersMansion.Sessions;

/// <summary>
/// Match-scope subsystem: handles the handshake, tracks the lobby, owns ready
/// flags, role assignments, and me/leader snapshot. Server-authoritative.
/// <br/>
/// Implements <see cref="ISnapshotContributor"/> so the roster can be serialised
/// to a late-joiner without the session class knowing about <c>MatchPlayer</c>.
/// </summary>
public partial class MatchPlayers : MatchSystem, ISnapshotContributor
{
	/// <summary>
	/// Result of identity resolution in the handshake; Reject leaves SteamId at 0, so ending an
	/// auth session for a rejected identity does nothing.
	/// </summary>
	private readonly record struct HandshakeIdentity(bool Accepted, string Reason, string DisplayName, ulong SteamId)
	{
		public static HandshakeIdentity Accept(string displayName, ulong steamId) =>
			new(true, string.Empty, displayName, steamId);

		public static HandshakeIdentity Reject(string reason) =>
			new(false, reason, string.Empty, 0);
	}

	private const float LobbyToastDurationSeconds = 2f;
	private const string LobbyToastIconPath =
		"res://assets/sprites/icons/butlers_mansion_icon_01_mansion_keyhole_1024.png";

	public event Action Changed;
	public event Action<int> ServerPeerHandshaked;
	public event Action<int, bool> ServerAliveChanged;

	private readonly List<MatchPlayer> _players = new();
	private readonly Dictionary<int, Role> _roles = new();
	/// <summary>
	/// -1 means nobody leads, which holds exactly when the roster is empty.
	/// </summary>
	private int _leaderPeerId = -1;
	/// <summary>
	/// Placeholder only; _Ready overwrites it with the runtime limit before any handshake can
	/// arrive.
	/// </summary>
	private int _maxPlayers = 8;
	/// <summary>
	/// Cached once in _Ready; every Server* method returns early when it is false, so clients
	/// cannot mutate state through them.
	/// </summary>
	private bool _isServer;

	/// <summary>
	/// Uses MessagePack's untrusted-data limits for snapshot bytes that come from another machine.
	/// </summary>
	private static readonly MessagePackSerializerOptions MsgPackOpts =
		MessagePack.Resolvers.StandardResolver.Options.WithSecurity(MessagePackSecurity.UntrustedData);

	public string SnapshotKey => "match_players";
	public int SnapshotOrder => 10;

	public IReadOnlyList<MatchPlayer> Players => _players;
	public IReadOnlyList<MatchPlayer> AlivePlayers => MatchPlayerLife.Alive(_players);
	public IReadOnlyList<MatchPlayer> DeadPlayers => MatchPlayerLife.Dead(_players);
	public int LeaderPeerId => _leaderPeerId;
	public Role MyRole { get; private set; } = Role.Unassigned;
	public int MyPeerId => Services.Runtime.LocalPeerId;
	/// <summary>
	/// The MyPeerId &gt;= 0 check stops a local id of -1 from matching the -1 "no leader" value and
	/// reporting leadership.
	/// </summary>
	public bool IAmLeader => MyPeerId >= 0 && MyPeerId == _leaderPeerId;

	/// <summary>True for online lobbies using an authenticated network transport.</summary>
	private bool RequiresSteamAuth => Services.Transport is ISteamAuthenticatedTransport;

	public override void _Ready()
	{
		_maxPlayers = Services.Runtime.MaxPlayers;
		_isServer = Services.Transport.IsServer;

		if (_isServer)
		{
			Services.Transport.PeerDisconnected += OnPeerDisconnected;
			Services.SteamAuth.SessionResponse += OnSteamAuthSessionResponse;
			Services.PacketRouter.OnServer<HandshakeRequestPacket>(this, HandleHandshake);
			Services.PacketRouter.OnServer<SetReadyPacket>(this, HandleSetReady);
		}
		else
		{
			Services.PacketRouter.OnClient<MatchPlayersStatePacket>(this, ApplyState);
			Services.PacketRouter.OnClient<RoleGrantPacket>(this, HandleRoleGrant);
		}
	}

	public override void _ExitTree()
	{
		if (_isServer)
		{
			Services.Transport.PeerDisconnected -= OnPeerDisconnected;
			Services.SteamAuth.SessionResponse -= OnSteamAuthSessionResponse;
			// Each admitted Steam player has an open auth session, so leaving the tree ends all of
			// them.
			foreach (var player in _players)
				EndSteamAuthSession(player);
		}
		// Runs on both sides, since both registered packet handlers with this owner.
		Services.PacketRouter.UnsubscribeOwner(this);
	}

	public byte[] WriteSnapshot()
	{
		var state = BuildStatePacket();
		return MessagePackSerializer.Serialize(state, MsgPackOpts);
	}

	/// <summary>
	/// Replaces the roster and raises Changed, but leaves MyRole untouched; roles arrive only
	/// through RoleGrantPacket.
	/// </summary>
	public void ReadSnapshot(byte[] data)
	{
		var state = MessagePackSerializer.Deserialize<MatchPlayersStatePacket>(data, MsgPackOpts);
		// Reuse the existing apply path so the same code runs for live state
		// and snapshot replay.
		ApplyState(state);
	}

	public MatchPlayer Find(int peerId)
	{
		for (int i = 0; i < _players.Count; i++)
			if (_players[i].PeerId == peerId) return _players[i];
		return null;
	}

	/// <summary>
	/// An empty roster counts as not ready, so nobody can start with zero players.
	/// </summary>
	public bool AreAllReady() => _players.Count > 0 && _players.All(p => p.IsReady);

	public bool IsAlive(int peerId) => MatchPlayerLife.IsAlive(_players, peerId);

	// ---------- Server-side ----------

	public void ServerClearReadyAndRoles()
	{
		if (!_isServer) return;
		// Reset every player back to lobby defaults: not ready, alive (until the
		// next gameplay round's roles get distributed).
		foreach (var p in _players)
		{
			p.IsReady = false;
			// Raises ServerAliveChanged only for players who were dead; the role reset below goes
			// out before the state broadcast.
			SetAliveInternal(p, true);
		}
		_roles.Clear();
		SendRoleResetToPlayers();
		BroadcastState();
	}

	/// <summary>
	/// Set a player's ready flag. Server sets the bit and broadcasts
	/// <see cref="MatchPlayersStatePacket"/>. Returns false if the peer isn't in
	/// the roster.
	/// </summary>
	public bool ServerSetReady(int peerId, bool isReady)
	{
		if (!_isServer) return false;
		var p = Find(peerId);
		if (p == null)
		{
			Log.Warn("Players", $"Ready change from unknown peer {peerId}");
			return false;
		}
		if (!IsPrepareOpen())
		{
			Log.Warn("Players", $"Peer {peerId} tried to change ready outside open Prepare phase");
			return false;
		}
		// Returns true without broadcasting, so repeated identical requests cause no traffic.
		if (p.IsReady == isReady)
			return true; // no-op
		p.IsReady = isReady;
		Log.Info("Players", $"Peer {peerId} ready={p.IsReady}");
		BroadcastState();
		return true;
	}

	public void ServerAssignRole(int peerId, Role role)
	{
		if (!_isServer) return;
		// Does not check the roster; the role is stored and sent even for an unknown peer id.
		_roles[peerId] = role;
		Services.Transport.SendPacket(peerId, new RoleGrantPacket { Role = (byte)role });
	}

	public Role ServerGetRole(int peerId) =>
		_roles.TryGetValue(peerId, out var r) ? r : Role.Unassigned;

	/// <summary>Set a player's alive flag. Server sets the bit and broadcasts.</summary>
	public bool ServerSetAlive(int peerId, bool isAlive)
	{
		if (!_isServer) return false;
		var p = Find(peerId);
		if (p == null) return false;
		// Returns true even when the flag was already set; false means only "not server" or
		// "unknown peer".
		if (SetAliveInternal(p, isAlive))
			BroadcastState();
		return true;
	}

	/// <summary>Mark every player in one direction (e.g. all dead at victory).</summary>
	public void ServerSetAllAlive(bool isAlive)
	{
		if (!_isServer) return;
		bool any = false;
		foreach (var p in _players)
			any |= SetAliveInternal(p, isAlive);
		if (any) BroadcastState();
	}

	/// <summary>
	/// With no phase machine the match counts as Prepare, which also lets joins and ready changes
	/// through.
	/// </summary>
	private MatchPhase CurrentPhase() => Match.PhaseMachine?.Current.Id ?? MatchPhase.Prepare;

	/// <summary>
	/// Comparing with != true treats a missing scene director as "no transition running".
	/// </summary>
	private bool IsPrepareOpen() =>
		CurrentPhase() == MatchPhase.Prepare &&
		Match.SceneDirector?.IsServerTransitionInProgress != true;

	// ---------- Server packet handlers ----------

	private void HandleHandshake(int peerId, HandshakeRequestPacket req)
	{
		if (RequiresSteamAuth)
			Log.Info("Players", $"Steam handshake request from peer {peerId} as '{req.SteamPersonaName}' ({req.SteamId})");
		else
			Log.Info("Players", $"Handshake request from peer {peerId} as '{req.DisplayName}'");

		// A repeat handshake is ignored without rejecting, so the existing connection stays up.
		// The password is checked before identity so a wrong password never starts a Steam auth
		// session.
		if (_players.Any(p => p.PeerId == peerId))
		{
			Log.Warn("Players", $"Duplicate handshake from peer {peerId}, ignoring");
			return;
		}
		if (Match.SceneDirector?.IsServerTransitionInProgress ?? false)
		{
			Reject(peerId, "Match is starting");
			return;
		}
		if (!LobbyPasswordMatches(req.LobbyPassword))
		{
			Reject(peerId, "Lobby password is incorrect");
			return;
		}

		var identity = ResolveHandshakeIdentity(req);
		if (!identity.Accepted)
		{
			Reject(peerId, identity.Reason);
			return;
		}

		var decision = MatchJoinPolicy.Evaluate(
			CurrentPhase(),
			_players.Count,
			_maxPlayers,
			identity.DisplayName);
		if (!decision.Accepted)
		{
			// ResolveHandshakeIdentity may already have begun a Steam session, so a policy refusal
			// must end it here.
			EndSteamAuthSession(identity);
			Reject(peerId, decision.Reason);
			return;
		}

		string name = decision.DisplayName;
		// The first admitted peer leads; later joiners never do until a promotion.
		bool isLeader = _players.Count == 0;
		var p = new MatchPlayer
		{
			PeerId = peerId,
			SteamId = identity.SteamId,
			DisplayName = name,
			IsLeader = isLeader,
			IsReady = false,
			IsAlive = true,
		};
		_players.Add(p);
		if (isLeader) _leaderPeerId = peerId;

		Log.Info("Players", $"Peer {peerId} ({name}) joined — leader={_leaderPeerId}, players={_players.Count}");
		// The accept packet goes to the joiner before toasts, the handshake event and the roster
		// broadcast.
		Services.Transport.SendPacket(peerId, new HandshakeAcceptedPacket
		{
			AssignedPeerId = peerId,
			ServerName = ServerDisplayName(),
			ServerDescription = ServerDescription(),
		});
		SendLobbyJoinToasts(peerId, name);
		ServerPeerHandshaked?.Invoke(peerId);
		BroadcastState();
	}

	private bool LobbyPasswordMatches(string password)
	{
		string expected = NormalizeLobbyPassword(Services.Runtime.LobbyPassword);
		// An empty configured password leaves the lobby open. Both sides are trimmed and null
		// becomes empty, so configured " abc " matches "abc", while "ABC" fails the ordinal
		// compare.
		return string.IsNullOrEmpty(expected)
		    || string.Equals(NormalizeLobbyPassword(password), expected, StringComparison.Ordinal);
	}

	private static string NormalizeLobbyPassword(string password) =>
		password?.Trim() ?? string.Empty;

	private HandshakeIdentity ResolveHandshakeIdentity(HandshakeRequestPacket req)
	{
		// Without Steam auth the display name comes straight from the request and SteamId stays 0.
		if (!RequiresSteamAuth)
			return HandshakeIdentity.Accept(req.DisplayName, 0);

		if (!Services.SteamAuth.IsAvailable)
			return HandshakeIdentity.Reject("Steam authentication is unavailable");
		if (req.SteamId == 0)
			return HandshakeIdentity.Reject("Steam identity is missing");
		if (req.SteamAuthTicket == null || req.SteamAuthTicket.Length == 0)
			return HandshakeIdentity.Reject("Steam auth ticket is missing");
		// A second connection from the same Steam account is refused before any auth session is
		// begun for it.
		if (_players.Any(p => p.SteamId == req.SteamId))
			return HandshakeIdentity.Reject("Steam account is already connected");

		var result = Services.SteamAuth.BeginAuthSession(req.SteamId, req.SteamAuthTicket);
		if (!result.Succeeded)
			return HandshakeIdentity.Reject(result.FailureReason);

		// On success the name and id come from the auth result, not from the request fields.
		return HandshakeIdentity.Accept(result.DisplayName, result.SteamId);
	}

	private void HandleSetReady(int peerId, SetReadyPacket ready)
	{
		ServerSetReady(peerId, ready.IsReady);
	}

	private void Reject(int peerId, string reason)
	{
		Log.Info("Players", $"Rejecting peer {peerId}: {reason}");
		Services.Transport.SendPacket(peerId, new ConnectionRejectedPacket { Reason = reason });
		Services.Transport.DisconnectPeer(peerId, true);
	}

	private void OnSteamAuthSessionResponse(SteamAuthSessionResponse response)
	{
		// Only failures act here; a response for a Steam id not yet in the roster is ignored.
		if (!_isServer || response.Succeeded)
			return;

		var player = _players.FirstOrDefault(p => p.SteamId == response.SteamId);
		if (player == null)
			return;

		Log.Warn("Players", $"Steam auth session failed for peer {player.PeerId} ({player.DisplayName}, {response.SteamId}): {response.Response}");
		Reject(player.PeerId, "Steam authentication failed: " + response.Response);
	}

	private void EndSteamAuthSession(MatchPlayer player)
	{
		if (player.SteamId != 0)
			Services.SteamAuth.EndAuthSession(player.SteamId);
	}

	private void EndSteamAuthSession(HandshakeIdentity identity)
	{
		if (identity.SteamId != 0)
			Services.SteamAuth.EndAuthSession(identity.SteamId);
	}

	private void OnPeerDisconnected(int peerId)
	{
		// Removing shifts later players forward, keeping the list in join order for promotion.
		int idx = _players.FindIndex(p => p.PeerId == peerId);
		if (idx < 0) return;
		EndSteamAuthSession(_players[idx]);

		bool wasLeader = _players[idx].IsLeader;
		string name = _players[idx].DisplayName;
		_players.RemoveAt(idx);
		_roles.Remove(peerId);

		if (_players.Count == 0)
		{
			_leaderPeerId = -1;
			Log.Info("Players", $"Peer {peerId} ({name}) left — match empty");
		}
		else if (wasLeader)
		{
			// Promote the next player in join order.
			_players[0].IsLeader = true;
			_leaderPeerId = _players[0].PeerId;
			Log.Info("Players", $"Leader {peerId} ({name}) left — promoting peer {_leaderPeerId} ({_players[0].DisplayName})");
		}
		else
		{
			Log.Info("Players", $"Peer {peerId} ({name}) left — {_players.Count} players remain");
		}

		// The leaver is already removed, so only remaining players get the toast.
		SendLobbyLeaveToasts(name);
		BroadcastState();
	}

	private void BroadcastState()
	{
		Services.Transport.BroadcastPacket(BuildStatePacket());
	}

	/// <summary>
	/// Fire-and-forget toast to every peer that wasn't involved in the lobby change.
	/// Sent on top of the regular state broadcast so the HUD gets a brief "X joined"
	/// banner. Skipped for the joiner themselves so they
	/// don't get a redundant toast for their own arrival.
	/// </summary>
	private void SendLobbyJoinToasts(int joinedPeerId, string displayName)
	{
		foreach (var player in _players)
		{
			if (player.PeerId == joinedPeerId) continue;
			Services.Transport.SendToast(
				player.PeerId,
				"Lobby",
				$"{displayName} joined the lobby.",
				LobbyToastDurationSeconds,
				iconPath: LobbyToastIconPath);
		}
	}

	private void SendLobbyLeaveToasts(string displayName)
	{
		foreach (var player in _players)
		{
			Services.Transport.SendToast(
				player.PeerId,
				"Lobby",
				$"{displayName} left the lobby.",
				LobbyToastDurationSeconds,
				iconPath: LobbyToastIconPath);
		}
	}

	private string ServerDisplayName()
	{
		string name = Services.Runtime.ServerName?.Trim();
		// Falls back to "server" when the configured name is null or whitespace.
		return string.IsNullOrWhiteSpace(name) ? "server" : name;
	}

	private string ServerDescription()
	{
		string description = Services.Runtime.ServerDescription?.Trim();
		return string.IsNullOrWhiteSpace(description) ? string.Empty : description;
	}

	private bool SetAliveInternal(MatchPlayer player, bool isAlive)
	{
		// Returns whether the flag changed, and ServerAliveChanged fires only on a real change.
		if (player.IsAlive == isAlive) return false;
		player.IsAlive = isAlive;
		ServerAliveChanged?.Invoke(player.PeerId, isAlive);
		return true;
	}

	private void SendRoleResetToPlayers()
	{
		foreach (var p in _players)
			Services.Transport.SendPacket(p.PeerId, new RoleGrantPacket { Role = (byte)Role.Unassigned });
	}

	/// <summary>
	/// Entries carry no role or SteamId, so broadcasts and snapshots never expose them.
	/// </summary>
	private MatchPlayersStatePacket BuildStatePacket() => new()
	{
		Players = _players.Select(p => new MatchPlayerEntry
		{
			PeerId = p.PeerId,
			DisplayName = p.DisplayName,
			IsLeader = p.IsLeader,
			IsReady = p.IsReady,
			IsAlive = p.IsAlive,
		}).ToArray(),
		LeaderPeerId = _leaderPeerId,
	};

	// ---------- Client packet handlers ----------

	private void HandleRoleGrant(RoleGrantPacket grant)
	{
		// MyRole changes only here; the server sends Unassigned to clear it between rounds.
		MyRole = (Role)grant.Role;
		Log.Info("Players", $"My role: {MyRole}");
		Changed?.Invoke();
	}

	private void ApplyState(MatchPlayersStatePacket state)
	{
		// Full replacement rather than a merge; client-side entries keep SteamId at 0 because the
		// packet omits it.
		_players.Clear();
		foreach (var e in state.Players)
		{
			_players.Add(new MatchPlayer
			{
				PeerId = e.PeerId,
				DisplayName = e.DisplayName,
				IsLeader = e.IsLeader,
				IsReady = e.IsReady,
				IsAlive = e.IsAlive,
			});
		}
		_leaderPeerId = state.LeaderPeerId;
		Changed?.Invoke();
	}
}
