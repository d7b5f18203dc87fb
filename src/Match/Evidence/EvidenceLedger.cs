/*
 * Builds server-side evidence from player movement and deaths, and holds it away from the normal
 * transform path. On the server, `_Ready` subscribes to transform updates and peer disconnects.
 * During a started round, each transform update becomes a sample. The sampler checks that sample
 * against the spacing and teleport-reset settings and may produce a trace, which is stored in the
 * shared state. Round begin and prepare reset clear both the sampler and the state. On a client,
 * every public entry point returns an empty or false result.
 */
using System;
using System.Collections.Generic;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Match.Evidence;

/// <summary>
/// Authoritative server-side container for evidence-resistance data.
///
/// Server-only. Cross-peer telemetry rides here so remote clients never learn
/// another peer's tick or exact movement state through normal transforms.
/// </summary>
public partial class EvidenceLedger : MatchSystem, IServerPrepareResettable
{
	/// <summary>
	/// Holds the round flag, the start time and both evidence lists; the ledger only forwards to it
	/// once the server check passes.
	/// </summary>
	private readonly EvidenceLedgerState _state = new();
	private readonly MovementTraceEvidenceSampler _movementTraceSampler = new();

	public int PrepareResetOrder => MatchLifecycleResetOrder.PrepareEvidence;

	public uint MovementTraceRetentionMs { get; set; } =
		EvidenceLedgerState.DefaultMovementTraceRetentionMs;

	public float MovementTraceSpacingMeters { get; set; } =
		0.85f;

	public float MovementTraceTeleportResetDistance { get; set; } =
		4f;

	internal IReadOnlyList<MovementTraceEvidenceEntry> MovementTraces => _state.MovementTraces;
	internal IReadOnlyList<DeathEvidenceEntry> Deaths => _state.Deaths;

	public override void _Ready()
	{
		if (!Services.Transport.IsServer) return;

		Match.Transforms.ServerTransformUpdated += OnServerTransformUpdated;
		Services.Transport.PeerDisconnected += OnPeerDisconnected;
	}

	public override void _ExitTree()
	{
		// Handlers were only subscribed on the server, so the same check here keeps unsubscription
		// matched with subscription.
		if (!Services.Transport.IsServer) return;

		Match.Transforms.ServerTransformUpdated -= OnServerTransformUpdated;
		Services.Transport.PeerDisconnected -= OnPeerDisconnected;
	}

	public void ServerBeginRound(ulong roundStartedAtMs)
	{
		if (!Services.Transport.IsServer) return;
		// The sampler is cleared along with the state, so nothing from an earlier round stays in
		// either.
		_movementTraceSampler.Clear();
		_state.BeginRound(roundStartedAtMs);
	}

	public void ServerResetForPrepare()
	{
		if (!Services.Transport.IsServer) return;
		_movementTraceSampler.Clear();
		_state.ResetForPrepare();
	}

	internal bool ServerRecordMovementTrace(in MovementTraceEvidenceRecord record)
	{
		if (!Services.Transport.IsServer) return false;
		// Retention is read on every call, so a changed `MovementTraceRetentionMs` applies from
		// the next prune onward.
		return _state.TryRecordMovementTrace(
			record,
			MovementTraceRetentionMs,
			out _
		);
	}

	/// <summary>
	/// Milliseconds since <see cref="ServerBeginRound"/> at the given tick time; 0 outside a round.
	/// </summary>
	internal uint ServerRoundElapsedMs(ulong nowMs) => _state.RoundElapsedMs(nowMs);

	internal bool ServerRecordDeath(in DeathEvidenceRecord record)
	{
		if (!Services.Transport.IsServer) return false;
		return _state.TryRecordDeath(record, out _);
	}

	internal MovementTraceEvidenceEntry[] ServerQueryMovementTraces(
		MovementTraceEvidenceQuery query
	)
	{
		if (!Services.Transport.IsServer)
			return Array.Empty<MovementTraceEvidenceEntry>();
		return _state.QueryMovementTraces(query);
	}

	internal bool ServerTryGetDeathByBodyId(int bodyId, out DeathEvidenceEntry entry)
	{
		if (!Services.Transport.IsServer)
		{
			entry = default;
			return false;
		}
		return _state.TryGetDeathByBodyId(bodyId, out entry);
	}

	private void OnServerTransformUpdated(TransformEntry entry)
	{
		// There is no server check because this handler is only subscribed on the server; updates
		// that arrive before a round starts never reach the sampler.
		if (!_state.RoundStarted) return;

		var sample = new MovementTraceEvidenceSample(
			entry.PeerId,
			new Godot.Vector3(entry.X, entry.Y, entry.Z),
			entry.Yaw,
			entry.MovementMode,
			entry.IsMovingOnFloor,
			Services.NetworkTick.CurrentTick,
			_state.RoundElapsedMs(Godot.Time.GetTicksMsec())
		);
		var settings = new MovementTraceSamplingSettings(
			MovementTraceSpacingMeters,
			MovementTraceTeleportResetDistance
		);
		// Only a sample the sampler turns into a trace is stored, and storing goes through the
		// server-checked record path.
		if (_movementTraceSampler.TrySample(sample, settings, out var trace))
			ServerRecordMovementTrace(trace);
	}

	private void OnPeerDisconnected(int peerId)
	{
		// Only the peer's sampler data is dropped; traces already recorded for that peer stay in
		// the state until they are pruned or reset.
		_movementTraceSampler.RemovePeer(peerId);
	}
}
