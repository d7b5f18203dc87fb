/*
 * Runs the rules of a murder round on both the server and the clients. On the server it creates
 * kill, meeting, win and body-inspection helpers over one shared RoundState and hooks them to
 * packets, network ticks, disconnects and chore completion; after a change it broadcasts one full
 * state packet. A client only applies those state packets and kill-cooldown packets, rebuilding
 * its local RoundState and raising meeting and round-end events when values change. The same
 * packet type is the snapshot payload, which ReadSnapshot applies without raising those events.
 * Time limits travel as remaining durations, and each side turns them back into deadlines against
 * its own clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ButlersMansion.Match.Actions;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Players;
using ButlersMansion.Match.Rules.Policy;
using ButlersMansion.Match.Rules.Server;
using ButlersMansion.Match.Rules.State;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Sessions;
using Godot;
using MessagePack;
using MessagePack.Resolvers;

namespace ButlersMansion.Match.Rules;

/// <summary>
/// Murder round rules and ordered coordinator. Kills, meetings, voting,
/// and the win watcher each live in their own lib; this node owns the
/// shared RoundState, drives snapshot replication, and routes signals.
/// </summary>
public partial class MurderRoundRules : MatchSystem, ISnapshotContributor, IServerPrepareResettable
{
	/// <summary>
	/// Phase lengths in milliseconds for the meeting notice, the voting window and the result
	/// display.
	/// </summary>
	public const uint MeetingNoticeDurationMs = 10_000;
	public const uint VoteDurationMs = 20_000;
	public const uint VoteResultDurationMs = 5_000;

	/// <summary>
	/// Action id reported for body inspections.
	/// </summary>
	public static readonly GameplayActionId InspectBodyActionId = new("body.inspect");

	/// <summary>
	/// Snapshot bytes are read with MessagePack's untrusted-data security setting, which hardens
	/// deserialization against malformed or hostile payloads.
	/// </summary>
	static readonly MessagePackSerializerOptions MsgPackOpts = StandardResolver.Options.WithSecurity(MessagePackSecurity.UntrustedData);

	/// <summary>
	/// One instance for the node's lifetime: the server helpers mutate it, and ApplyState
	/// overwrites its fields in place rather than replacing it.
	/// </summary>
	readonly RoundState _state = new();

	/// <summary>
	/// Assigned only in _Ready on the server, so on a client these stay null; server paths check
	/// _isServer or use ?. before touching them.
	/// </summary>
	ServerKillHandler _killHandler = null!;
	ServerMeetingHandler _meetingHandler = null!;
	ServerWinWatcher _winWatcher = null!;
	ServerBodyInspectionService _bodyInspection = null!;

	Match _match = null!;

	/// <summary>
	/// Captured once in _Ready and used to pick server or client behaviour everywhere else.
	/// </summary>
	bool _isServer;

	public string SnapshotKey => "round_rules";
	public int SnapshotOrder => 50;
	public int PrepareResetOrder => MatchLifecycleResetOrder.PrepareRules;

	// ------------------------------------------------------------
	// Public read surface
	// ------------------------------------------------------------

	/// <summary>Shared round state. Internal so the libs can read/write.</summary>
	internal RoundState State => _state;

	internal Match RoundMatch => _match;

	/// <summary>Server-only — the end-of-round win watcher.</summary>
	internal ServerWinWatcher WinWatcher => _winWatcher;

	public IReadOnlyList<BodyStateEntry> Bodies => _state.Bodies;
	public IReadOnlyDictionary<int, int> Votes => _state.Votes;
	public int VoteCount => _state.Votes.Count;
	/// <summary>
	/// Recomputed on every read as the number of living players.
	/// </summary>
	public int EligibleVoteCount => CountEligibleVoters();
	public string StatusMessage => _state.StatusMessage;
	public RoundWinner Winner => _state.Winner;
	public MeetingState MeetingState => _state.MeetingState;
	public bool RoundStarted => _state.RoundStarted;

	/// <summary>
	/// Computed on every read, so UI polling sees a countdown between state packets.
	/// </summary>
	public uint StateRemainingMs => GetStateRemainingMs();

	public uint LocalKillCooldownRemainingMs => GetLocalKillCooldownRemainingMs();

	// ------------------------------------------------------------
	// Public signals
	// ------------------------------------------------------------

	public event Action? Changed;
	public event Action? MeetingCalled;
	public event Action? VotingOpened;
	public event Action? VoteResolved;
	public event Action? MeetingCleared;
	public event Action<RoundWinner>? RoundEnded;

	// ------------------------------------------------------------
	// Lifecycle
	// ------------------------------------------------------------

	public override void _Ready()
	{
		_match = Match;
		_isServer = Services.Transport.IsServer;
		if (_isServer)
		{
			// Every helper takes this node, giving them shared access to State, RoundMatch and
			// BroadcastState.
			_killHandler = new ServerKillHandler(this);
			_meetingHandler = new ServerMeetingHandler(this);
			_winWatcher = new ServerWinWatcher(this);
			_bodyInspection = new ServerBodyInspectionService(this);

			_killHandler.Subscribe();
			_meetingHandler.Subscribe();
			Services.PacketRouter.OnServer<BodyInspectionRequestPacket>(this, HandleBodyInspection);

			Services.NetworkTick.Tick += OnTick;
			Services.Transport.PeerDisconnected += OnPeerDisconnected;
			// Chore completion is a second way to end the round, besides the win watcher's own
			// checks.
			_match.Chores.ServerAllInnocentsChoresComplete += OnAllInnocentsChoresComplete;
		}
		else
		{
			Services.PacketRouter.OnClient<RoundRulesStatePacket>(this, ApplyState);
			Services.PacketRouter.OnClient<KillCooldownPacket>(this, ApplyKillCooldown);
		}
	}

	public override void _ExitTree()
	{
		if (_isServer)
		{
			Services.NetworkTick.Tick -= OnTick;
			Services.Transport.PeerDisconnected -= OnPeerDisconnected;
			// During teardown the Chores node may already be freed, so it is checked before
			// unsubscribing.
			if (_match is not null && GodotObject.IsInstanceValid(_match.Chores))
			{
				_match.Chores.ServerAllInnocentsChoresComplete -= OnAllInnocentsChoresComplete;
			}
		}
		// Both roles register packet handlers with this node as owner, so one call removes all of
		// them.
		Services.PacketRouter.UnsubscribeOwner(this);
	}

	void OnAllInnocentsChoresComplete()
	{
		if (!_isServer)
		{
			return;
		}
		// Chore completion only ends the round during the Action phase; for example, it is ignored
		// while a meeting is running in another phase.
		if (_match.PhaseMachine.Current.Id != MatchPhase.Action)
		{
			return;
		}
		_winWatcher?.EndRoundForChoresComplete();
	}

	// ------------------------------------------------------------
	// ISnapshotContributor / IServerPrepareResettable
	// ------------------------------------------------------------

	public byte[] WriteSnapshot() => MessagePackSerializer.Serialize(BuildStatePacket(), MsgPackOpts);

	/// <summary>
	/// Events are suppressed so applying a snapshot does not fire MeetingCalled or RoundEnded, but
	/// ApplyState still raises Changed.
	/// </summary>
	public void ReadSnapshot(byte[] data) =>
		ApplyState(MessagePackSerializer.Deserialize<RoundRulesStatePacket>(data, MsgPackOpts), emitEvents: false);

	public void ServerResetForPrepare()
	{
		if (!_isServer)
		{
			return;
		}
		// State and kill cooldowns are cleared before broadcasting, so clients receive the
		// already-reset values.
		_state.ResetForPrepare();
		_killHandler.Reset();
		BroadcastState();
	}

	// ------------------------------------------------------------
	// Server-only public API
	// ------------------------------------------------------------

	public void ServerBeginRound()
	{
		if (!_isServer)
		{
			return;
		}
		_state.BeginRound();
		_killHandler.Reset();
		// Evidence times are measured from here, so deaths report how far into the round they
		// happened.
		_match.Evidence.ServerBeginRound(Time.GetTicksMsec());
		// Every player starts the round alive, including those killed in an earlier round.
		_match.Players.ServerSetAllAlive(true);
		BroadcastState();
	}

	public void ServerBeginVote()
	{
		if (!_isServer)
		{
			return;
		}
		_meetingHandler.BeginVote();
	}

	public void ServerResolveVote()
	{
		if (!_isServer)
		{
			return;
		}
		_meetingHandler.ResolveVote();
	}

	/// <summary>
	/// Server-only. The world's meeting bell calls a meeting at the options' gathering place; false
	/// when the caller may not call one or a meeting is already running.
	/// </summary>
	public bool ServerCallMeetingBell(int peerId, MeetingCallOptions options) =>
		_isServer && _meetingHandler.TryCallBellMeeting(peerId, options);

	/// <summary>
	/// Server-only. Decides where the match goes after the Result
	/// window: back to Action if nobody won, Prepare if somebody did.
	/// </summary>
	public void ServerAdvanceAfterResult()
	{
		if (!_isServer || _match.PhaseMachine.Current.Id != MatchPhase.Result)
		{
			return;
		}
		// With no winner, the meeting is cleared and broadcast before returning to Action, so
		// clients get the cleared meeting state along with the phase change.
		if (_state.Winner == RoundWinner.None)
		{
			_state.StatusMessage = "Round continues.";
			_meetingHandler.ClearMeeting();
			BroadcastState();
			_match.PhaseMachine.TransitionTo(MatchPhase.Action);
		}
		else
		{
			_match.PhaseMachine.TransitionTo(MatchPhase.Prepare);
		}
	}

	public KillPolicy.AmbientInputs BuildLocalAmbientInputs()
	{
		var localPeerId = _match.Players.MyPeerId;
		var localPlayer = _match.Players.Find(localPeerId);
		// If the local player is not found in the roster, it counts as not alive.
		return new KillPolicy.AmbientInputs(
			_match.Players.MyRole,
			localPlayer?.IsAlive ?? false,
			_match.PhaseMachine.Current.Id,
			_state.RoundStarted,
			_state.Winner,
			_state.MeetingState,
			GetLocalKillCooldownRemainingMs());
	}

	public KillBlockReason EvaluateLocalKillAmbient()
	{
		var inputs = BuildLocalAmbientInputs();
		return KillPolicy.EvaluateAmbient(in inputs);
	}

	/// <summary>
	/// The kill gates for any peer. The server knows every role and cooldown; a client knows only
	/// its own role, so any other peer reads as not a murderer there.
	/// </summary>
	public KillBlockReason EvaluateKillAmbientFor(int peerId)
	{
		if (_isServer)
		{
			// The server builds inputs from the kill handler's per-peer role and cooldown data.
			var inputs = _killHandler.BuildAmbient(peerId);
			return KillPolicy.EvaluateAmbient(in inputs);
		}
		return peerId == _match.Players.MyPeerId
			? EvaluateLocalKillAmbient()
			: KillBlockReason.NotMurderer;
	}

	/// <summary>
	/// Falls back to a label such as "Peer 7" when the peer is not in the roster.
	/// </summary>
	internal string PlayerName(int peerId) => _match.Players.Find(peerId)?.DisplayName ?? $"Peer {peerId}";

	internal void BroadcastState()
	{
		Services.Transport.BroadcastPacket(BuildStatePacket());
		// Changed fires on the server as well, so local listeners update alongside clients.
		Changed?.Invoke();
	}

	internal void RaiseRoundEnded(RoundWinner winner)
	{
		RoundEnded?.Invoke(winner);
	}

	internal void EmitMeetingTransitionEvents(MeetingState previous, MeetingState current)
	{
		// Repeated packets with the same meeting state raise no event.
		if (previous == current)
		{
			return;
		}
		switch (current)
		{
			case MeetingState.Notice:
				MeetingCalled?.Invoke();
				break;
			case MeetingState.Voting:
				VotingOpened?.Invoke();
				break;
			case MeetingState.VoteResult:
				VoteResolved?.Invoke();
				break;
			case MeetingState.None:
				MeetingCleared?.Invoke();
				break;
		}
	}

	// ------------------------------------------------------------
	// Server tick handlers
	// ------------------------------------------------------------

	void OnTick()
	{
		// The handler is null on clients, so the call is null-conditional.
		_meetingHandler?.OnTick();
	}

	/// <summary>
	/// The inspector hears the outcome through the action feedback, and on success also gets the
	/// report. Inspection changes no round state.
	/// </summary>
	void HandleBodyInspection(int peerId, BodyInspectionRequestPacket request)
	{
		// The report comes back non-null only on success and is sent only to the inspecting peer.
		GameplayActionResult result = _bodyInspection.TryInspect(peerId, request.BodyId, request.Movement, out var report);
		_match.ActionFeedback.ServerReport(peerId, result);
		if (report is not null)
		{
			Services.Transport.SendPacket(peerId, report);
		}
	}

	void OnPeerDisconnected(int peerId)
	{
		// Both helpers drop the peer's data first, so the win check below sees the updated roster.
		bool meetingDirty = _meetingHandler?.OnPeerDisconnected(peerId) ?? false;
		_killHandler?.OnPeerDisconnected(peerId);

		var winnerChanged = false;
		// Outside a running, undecided round there is no win check to make.
		if (!_state.RoundStarted || _state.Winner != RoundWinner.None)
		{
			return;
		}
		if (_match.PhaseMachine.Current.Id == MatchPhase.Action)
		{
			winnerChanged = _winWatcher?.CheckAndEndRound("A player disconnected.") ?? false;
		}

		// A winner change already went through the win watcher, so only a meeting-only change
		// needs its own broadcast here.
		if (meetingDirty && !winnerChanged)
		{
			BroadcastState();
		}
	}

	// ------------------------------------------------------------
	// Snapshot + packet plumbing
	// ------------------------------------------------------------

	RoundRulesStatePacket BuildStatePacket() =>
		new()
		{
			Bodies = _state
				.Bodies.Select(CloneBody)
				.ToArray(),
			VoteCount = _state.Votes.Count,
			EligibleVoteCount = CountEligibleVoters(),
			StatusMessage = _state.StatusMessage,
			Winner = (byte)_state.Winner,
			RoundStarted = _state.RoundStarted,
			MeetingState = (byte)_state.MeetingState,
			StateRemainingMs = GetStateRemainingMs(),
			Votes = _state
				.Votes.Select(v => new VoteStateEntry { VoterPeerId = v.Key, TargetPeerId = v.Value })
				.ToArray(),
		};

	/// <summary>
	/// Packets from the router take this overload, so live updates do raise events.
	/// </summary>
	void ApplyState(RoundRulesStatePacket packet) => ApplyState(packet, emitEvents: true);

	void ApplyState(RoundRulesStatePacket packet, bool emitEvents)
	{
		// Previous values are captured before they are overwritten so transitions can be detected
		// below.
		var previousMeeting = _state.MeetingState;
		var previousWinner = _state.Winner;

		// The list is cleared and refilled with copies, so state holds no entries taken straight
		// from the packet.
		_state.Bodies.Clear();
		foreach (var body in packet.Bodies)
		{
			_state.Bodies.Add(CloneBody(body));
		}
		// A null status becomes an empty string.
		_state.StatusMessage = packet.StatusMessage ?? string.Empty;
		_state.Winner = (RoundWinner)packet.Winner;
		_state.MeetingState = (MeetingState)packet.MeetingState;
		// Remaining time and local receive time are stored as a pair; for example, 8000 ms
		// received at tick 100000 reads as 5000 ms at tick 103000.
		_state.StateRemainingAtReceiveMs = packet.StateRemainingMs;
		_state.StateReceivedAtClientMs = Time.GetTicksMsec();
		_state.RoundStarted = packet.RoundStarted;

		_state.Votes.Clear();
		foreach (var entry in packet.Votes)
		{
			_state.Votes[entry.VoterPeerId] = entry.TargetPeerId;
		}

		// Any local kill cooldown is dropped when no round is running or the round is decided.
		if (!_state.RoundStarted || _state.Winner != RoundWinner.None)
		{
			_state.LocalKillCooldownEndsAtMs = 0;
		}

		if (emitEvents)
		{
			EmitMeetingTransitionEvents(previousMeeting, _state.MeetingState);
			// RoundEnded fires only on the edge from no winner to a winner.
			if (previousWinner == RoundWinner.None && _state.Winner != RoundWinner.None)
			{
				RoundEnded?.Invoke(_state.Winner);
			}
		}
		Changed?.Invoke();
	}

	void ApplyKillCooldown(KillCooldownPacket packet)
	{
		// Zero means no cooldown; otherwise the remaining time becomes a local deadline, e.g.
		// 15000 ms received at tick 2000 ends at 17000.
		_state.LocalKillCooldownEndsAtMs =
			packet.RemainingMs == 0 ? 0 : Time.GetTicksMsec() + packet.RemainingMs;
		Changed?.Invoke();
	}

	/// <summary>
	/// Builds a new entry with the same field values as the given one.
	/// </summary>
	static BodyStateEntry CloneBody(BodyStateEntry body) =>
		new()
		{
			BodyId = body.BodyId,
			VictimPeerId = body.VictimPeerId,
			X = body.X,
			Y = body.Y,
			Z = body.Z,
			Yaw = body.Yaw,
			Garments = body.Garments,
		};

	int CountEligibleVoters()
	{
		// Before _Ready assigns the match there are no players to count.
		if (_match is null)
		{
			return 0;
		}
		var count = 0;
		// Each living player counts, whether or not they have voted yet.
		foreach (var player in _match.Players.Players)
		{
			if (player.IsAlive)
			{
				count++;
			}
		}
		return count;
	}

	uint GetStateRemainingMs()
	{
		// Outside a meeting there is no countdown.
		if (_state.MeetingState == MeetingState.None)
		{
			return 0;
		}

		// The server compares against its stored absolute deadline and clamps at zero so the
		// unsigned subtraction cannot wrap.
		if (_isServer)
		{
			var now = Time.GetTicksMsec();
			return now >= _state.StateEndsAtMs
				? 0u
				: (uint)(_state.StateEndsAtMs - now);
		}

		// A client subtracts the time elapsed since the packet arrived from the remaining time it
		// carried, also clamped at zero.
		var elapsedSinceReceive = Time.GetTicksMsec() - _state.StateReceivedAtClientMs;
		return elapsedSinceReceive >= _state.StateRemainingAtReceiveMs
			? 0u
			: (uint)(_state.StateRemainingAtReceiveMs - elapsedSinceReceive);
	}

	uint GetLocalKillCooldownRemainingMs()
	{
		// Zero is the no-cooldown marker set by ApplyKillCooldown and ApplyState.
		if (_state.LocalKillCooldownEndsAtMs == 0)
		{
			return 0;
		}
		var now = Time.GetTicksMsec();
		return now >= _state.LocalKillCooldownEndsAtMs
			? 0u
			: (uint)(_state.LocalKillCooldownEndsAtMs - now);
	}
}
