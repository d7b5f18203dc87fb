/*
 * Stores one round's movement traces and deaths together with the round start time. Records are
 * accepted only between `BeginRound` and the next reset. Every added trace triggers pruning by
 * retention against that trace's round time. Deaths are unique per body id, and lookups and
 * queries scan the lists in order.
 */
using System;
using System.Collections.Generic;
using ButlersMansion.Network.Protocol;

namespace ButlersMansion.Match.Evidence;

internal sealed class EvidenceLedgerState
{
	public const uint DefaultMovementTraceRetentionMs = 60_000;

	private readonly List<MovementTraceEvidenceEntry> _movementTraces = new();
	private readonly List<DeathEvidenceEntry> _deaths = new();

	public bool RoundStarted { get; private set; }
	public ulong RoundStartedAtMs { get; private set; }
	public IReadOnlyList<MovementTraceEvidenceEntry> MovementTraces => _movementTraces;
	public IReadOnlyList<DeathEvidenceEntry> Deaths => _deaths;

	public void BeginRound(ulong roundStartedAtMs)
	{
		// Resetting first means a new round always starts with empty lists.
		ResetForPrepare();
		RoundStarted = true;
		RoundStartedAtMs = roundStartedAtMs;
	}

	public void ResetForPrepare()
	{
		RoundStarted = false;
		RoundStartedAtMs = 0;
		_movementTraces.Clear();
		_deaths.Clear();
	}

	public uint RoundElapsedMs(ulong nowMs)
	{
		// With a start of 1000 and `nowMs` of 4500, the result is 3500; a `nowMs` of 900 gives 0,
		// and anything past `uint.MaxValue` is clamped.
		if (!RoundStarted || nowMs <= RoundStartedAtMs)
			return 0;

		var elapsed = nowMs - RoundStartedAtMs;
		return elapsed <= uint.MaxValue ? (uint)elapsed : uint.MaxValue;
	}

	public bool TryRecordMovementTrace(
		in MovementTraceEvidenceRecord record,
		uint retentionMs,
		out MovementTraceEvidenceEntry entry
	)
	{
		entry = default;
		if (!RoundStarted || record.PeerId <= 0)
			return false;

		entry = new MovementTraceEvidenceEntry(
			record.PeerId,
			record.Position,
			record.Yaw,
			record.MovementMode,
			record.ServerTick,
			record.RoundMs
		);
		_movementTraces.Add(entry);
		// The new record's `RoundMs` acts as "now": with 60000 retention and `RoundMs` 75000,
		// entries below 15000 are removed.
		PruneMovementTraces(record.RoundMs, retentionMs);
		return true;
	}

	public bool TryRecordDeath(in DeathEvidenceRecord record, out DeathEvidenceEntry entry)
	{
		entry = default;
		if (!RoundStarted || record.BodyId <= 0 || record.VictimPeerId <= 0)
			return false;
		// A repeated body id is rejected, so the first recorded death for a body is kept;
		// `KillerPeerId` is not validated.
		if (TryGetDeathByBodyId(record.BodyId, out _))
			return false;

		entry = new DeathEvidenceEntry(
			record.BodyId,
			record.KillerPeerId,
			record.VictimPeerId,
			record.Position,
			record.Yaw,
			record.Cause,
			record.ServerTick,
			record.RoundMs
		);
		_deaths.Add(entry);
		return true;
	}

	public MovementTraceEvidenceEntry[] QueryMovementTraces(MovementTraceEvidenceQuery query)
	{
		// Swapped bounds are put back in order, and both ends are inclusive. A null `PeerId`
		// matches every peer, and a negative radius becomes 0, which matches only positions
		// exactly at the center.
		var fromRoundMs = Math.Min(query.FromRoundMs, query.ToRoundMs);
		var toRoundMs = Math.Max(query.FromRoundMs, query.ToRoundMs);
		var radius = Math.Max(0.0f, query.Radius);
		var radiusSquared = radius * radius;
		var matches = new List<MovementTraceEvidenceEntry>();

		foreach (var entry in _movementTraces)
		{
			if (entry.RoundMs < fromRoundMs || entry.RoundMs > toRoundMs)
				continue;
			if (query.PeerId is not null && entry.PeerId != query.PeerId.Value)
				continue;
			if (entry.Position.DistanceSquaredTo(query.Center) > radiusSquared)
				continue;

			matches.Add(entry);
		}

		return matches.ToArray();
	}

	public bool TryGetDeathByBodyId(int bodyId, out DeathEvidenceEntry entry)
	{
		foreach (var death in _deaths)
		{
			if (death.BodyId != bodyId)
				continue;

			entry = death;
			return true;
		}

		entry = default;
		return false;
	}

	private void PruneMovementTraces(uint currentRoundMs, uint retentionMs)
	{
		// Without this branch, subtracting when `currentRoundMs` is below retention would
		// underflow the uint; in that case nothing is pruned.
		var earliestKeptMs = currentRoundMs > retentionMs
			? currentRoundMs - retentionMs
			: 0;
		_movementTraces.RemoveAll(entry => entry.RoundMs < earliestKeptMs);
	}
}
