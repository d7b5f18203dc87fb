/*
 * Value-type record of one death: body, killer and victim ids, position and yaw, cause, server
 * tick and round milliseconds.
 */
using Godot;
using ButlersMansion.Match.Rules.State;

namespace ButlersMansion.Match.Evidence;

internal readonly record struct DeathEvidenceEntry(
	int BodyId,
	int KillerPeerId,
	int VictimPeerId,
	Vector3 Position,
	float Yaw,
	DeathCause Cause,
	ulong ServerTick,
	uint RoundMs);
