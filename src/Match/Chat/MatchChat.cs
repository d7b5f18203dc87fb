/*
 * Relays player chat on the server. It registers a handler for chat send requests, keeps per-peer
 * throttle state that is dropped on disconnect, and binds phase changes in a deferred call to
 * announce round start and end. Each inbound message is checked for a known sender, normalized,
 * then throttled. A living sender's message is broadcast on the main channel; a dead sender's
 * message is sent one by one to each dead player on the dead channel. On a client the system only
 * unsubscribes on exit.
 */
using ButlersMansion.Core.Logging;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Players;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using Godot;
using System;
using System.Collections.Generic;
using System.Text;

namespace ButlersMansion.Match.Chat;

public partial class MatchChat : MatchSystem
{
	private const long MinSendGapMs = 250;
	private const long ThrottleWindowMs = 5000;
	private const int MaxMessagesPerWindow = 4;

	/// <summary>
	/// Per-peer throttle state keyed by peer id.
	/// </summary>
	private readonly Dictionary<int, ThrottleState> _throttle = new();
	private bool _isServer;

	public override void _Ready()
	{
		_isServer = Services.Transport.IsServer;
		if (!_isServer)
			return;

		Services.PacketRouter.OnServer<ChatSendRequestPacket>(this, HandleSend);
		Services.Transport.PeerDisconnected += OnPeerDisconnected;

		// Deferred so the phase machine is looked up after this _Ready returns; if it is still
		// null then, no announcements are bound.
		Callable.From(BindPhaseEvents).CallDeferred();
	}

	public override void _ExitTree()
	{
		if (_isServer)
		{
			Services.Transport.PeerDisconnected -= OnPeerDisconnected;
			if (Match.PhaseMachine != null)
				Match.PhaseMachine.PhaseChanged -= OnPhaseChanged;
		}

		// Runs on clients too, where nothing was subscribed.
		Services.PacketRouter.UnsubscribeOwner(this);
	}

	// ---------- Phase announcements (server only) ----------

	private void BindPhaseEvents()
	{
		if (!_isServer)
			return;
		if (Match.PhaseMachine == null)
			return;
		Match.PhaseMachine.PhaseChanged += OnPhaseChanged;
	}

	private void OnPhaseChanged(MatchPhase phase)
	{
		if (!_isServer) return;
		// Only Action and Result produce announcements; other phases are silent.
		switch (phase)
		{
			case MatchPhase.Action:
				ChatExtensions.BroadcastChatAnnouncement(Services.Transport, "Round started");
				break;
			case MatchPhase.Result:
				ChatExtensions.BroadcastChatAnnouncement(Services.Transport, "Round ended");
				break;
		}
	}

	private void OnPeerDisconnected(int peerId)
	{
		_throttle.Remove(peerId);
	}

	// ---------- Inbound chat (server only) ----------

	private void HandleSend(int peerId, ChatSendRequestPacket packet)
	{
		MatchPlayer? sender = Match.Players.Find(peerId);
		if (sender == null)
		{
			Log.Warn("Chat", $"Drop chat from unknown peer {peerId}");
			return;
		}

		string body = Normalize(packet.Body);
		if (body.Length == 0)
			return;

		// Empty messages return above, so they never use up throttle budget.
		if (!CheckThrottle(peerId))
			return;

		if (sender.IsAlive)
		{
			Services.Transport.BroadcastChatPlayer(
				senderPeerId: peerId,
				senderName: sender.DisplayName,
				body: body,
				channel: ChatChannel.Main);
		}
		else
		{
			// Dead players can only talk to the dead room.
			foreach (MatchPlayer recipient in Match.Players.DeadPlayers)
			{
				Services.Transport.SendChatPlayer(
					recipientPeerId: recipient.PeerId,
					senderPeerId: peerId,
					senderName: sender.DisplayName,
					body: body,
					channel: ChatChannel.Dead);
			}
		}
	}

	// Windowed throttle. Resets when the window expires; rejects further
	// messages within the active window once the cap is hit. Also enforces a
	// minimum gap between sends so a held key down doesn't spam.
	private bool CheckThrottle(int peerId)
	{
		long now = (long)Time.GetTicksMsec();
		if (!_throttle.TryGetValue(peerId, out ThrottleState state))
		{
			_throttle[peerId] = new ThrottleState(now, now, 1);
			return true;
		}

		// Trace: the first send at 0 stores (0,0,1); a send at 100 fails the gap and leaves state
		// unchanged. Sends at 300, 600 and 900 raise the count to 4, and one at 1200 hits the cap.
		// A send at 5000 restarts the window as (5000,5000,1). The gap check also applies right
		// after a window expires.
		if (now - state.LastSendMs < MinSendGapMs)
			return false;

		if (now - state.WindowStartMs >= ThrottleWindowMs)
		{
			_throttle[peerId] = new ThrottleState(now, now, 1);
			return true;
		}

		if (state.WindowCount >= MaxMessagesPerWindow)
			return false;

		_throttle[peerId] = new ThrottleState(state.WindowStartMs, now, state.WindowCount + 1);
		return true;
	}

	// Collapse whitespace and control chars into single spaces, trim, and cap
	// the length at 240 characters.
	private static string Normalize(string? input)
	{
		if (string.IsNullOrEmpty(input))
			return string.Empty;

		// Trimming first keeps leading and trailing whitespace from turning into spaces.
		string trimmed = input.Trim();
		if (trimmed.Length == 0)
			return string.Empty;

		var sb = new StringBuilder(trimmed.Length);
		bool lastWasWhitespace = false;
		foreach (char c in trimmed)
		{
			// Runs of mixed whitespace and control characters become one space.
			bool isWs = char.IsWhiteSpace(c) || char.IsControl(c);
			if (isWs)
			{
				if (!lastWasWhitespace)
				{
					sb.Append(' ');
					lastWasWhitespace = true;
				}
				continue;
			}

			sb.Append(c);
			lastWasWhitespace = false;
		}

		// Trim only removes whitespace, so control characters at either end survive it and become
		// spaces here; this second trim drops them.
		string result = sb.ToString().Trim();
		if (result.Length > ChatSendRequestPacket.MaxBodyLength)
			result = result.Substring(0, ChatSendRequestPacket.MaxBodyLength);
		return result;
	}

	/// <summary>
	/// A value type, so each update stores a new entry rather than mutating one.
	/// </summary>
	private readonly record struct ThrottleState(long WindowStartMs, long LastSendMs, int WindowCount);
}
