/*
 * Turns a speaker-to-listener distance plus occlusion and profile settings into a voice route
 * decision. Bad or out-of-range distances are refused; otherwise it computes a clamped decibel
 * gain and passes the occlusion filter cutoffs through unchanged.
 */
using ButlersMansion.Game.Audio;

namespace ButlersMansion.Game.Voice;

public static class VoiceRoutingPolicy
{
    public static VoiceRouteDecision Evaluate(
        float distance,
        AudioOcclusionResult obstruction,
        AudioRouteProfile profile)
    {
        if (!float.IsFinite(distance) || distance < 0f)
        {
            return VoiceRouteDecision.Block(VoiceRouteBlockReason.InvalidEndpoint);
        }

        // A non-finite or non-positive MaxRelayDistance means no range limit.
        if (float.IsFinite(profile.MaxRelayDistance)
            && profile.MaxRelayDistance > 0f
            && distance > profile.MaxRelayDistance)
        {
            return VoiceRouteDecision.Block(VoiceRouteBlockReason.OutOfRange);
        }

        var referenceDistance = float.IsFinite(profile.ReferenceDistance) && profile.ReferenceDistance > 0f
            ? profile.ReferenceDistance
            : 2f;

        // Inverse-distance falloff: distance 8 with reference 2 gives -20*log10(4), about -12 dB,
        // and anything closer than the reference stays at 0.
        float gainDb = distance > referenceDistance
            ? -20f * MathF.Log10(distance / referenceDistance)
            : 0f;
        if (float.IsFinite(obstruction.DbAttenuation))
        {
            gainDb -= MathF.Max(0f, obstruction.DbAttenuation);
        }

        // The floor is truncated to int and capped at 0, so it never lifts the gain above unity.
        var minGainDb = Math.Min(0, (int)profile.MinGainDb);
        if (gainDb < minGainDb)
        {
            gainDb = minGainDb;
        }

        if (gainDb > 0f)
        {
            gainDb = 0f;
        }

        return new VoiceRouteDecision(
            true,
            (sbyte)Math.Clamp(MathF.Round(gainDb), sbyte.MinValue, sbyte.MaxValue),
            obstruction.LowPassCutoffHz,
            obstruction.HighPassCutoffHz,
            VoiceRouteBlockReason.None);
    }
}
