/*
 * Holds one voice routing outcome: relay with gain and filter cutoffs, or a block reason.
 */
using System.Collections.Frozen;
using Godot;

namespace ButlersMansion.Game.Voice;

public readonly record struct VoiceRouteDecision(
	bool CanRelay,
	sbyte GainDb,
	ushort LowPassCutoffHz,
	ushort HighPassCutoffHz,
	VoiceRouteBlockReason BlockReason)
{
	/// <summary>
	/// Zeroes gain and both cutoffs, so only BlockReason means anything when relaying is refused.
	/// </summary>
	public static VoiceRouteDecision Block(VoiceRouteBlockReason reason) => new(
		CanRelay: false,
		GainDb: 0,
		LowPassCutoffHz: 0,
		HighPassCutoffHz: 0,
		BlockReason: reason);
}
