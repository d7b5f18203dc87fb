/*
 * Decides whether a sound reaches a listener and how it is shaped. Evaluate rejects invalid or
 * out-of-range distances and heavily obstructed paths. It then derives an inverse-distance gain,
 * subtracts the occlusion attenuation, and clamps the result between the profile floor and zero.
 * Finally it merges the occlusion low-pass with a distance-based air-absorption low-pass. A cutoff
 * of 0 means no filter, so merging keeps the stricter nonzero cutoff.
 */
using System;

namespace ButlersMansion.Game.Audio;

public static class AudioRoutingPolicy
{
    internal const float AirAbsorptionEngagementCutoffHz = 18000f;

    public static AudioRouteDecision Evaluate(float distance, AudioOcclusionResult obstruction, AudioRouteProfile profile)
    {
        if (!float.IsFinite(distance) || distance < 0f)
            return AudioRouteDecision.Block(AudioRouteBlockReason.InvalidEndpoint);

        // A non-finite or non-positive MaxRelayDistance disables the range check.
        if (float.IsFinite(profile.MaxRelayDistance) && profile.MaxRelayDistance > 0f && distance > profile.MaxRelayDistance)
            return AudioRouteDecision.Block(AudioRouteBlockReason.OutOfRange);
        if (ShouldHardBlock(obstruction, profile))
            return AudioRouteDecision.Block(AudioRouteBlockReason.FullyObstructed);

        float referenceDistance = float.IsFinite(profile.ReferenceDistance) && profile.ReferenceDistance > 0f
            ? profile.ReferenceDistance
            : 2f;
        // Example: reference 2 and distance 8 give -20·log10(4) ≈ -12.04 dB; anything within the
        // reference distance stays at 0 dB.
        float gain = distance <= referenceDistance
            ? 0f
            : -20f * MathF.Log10(distance / referenceDistance);
        if (float.IsFinite(obstruction.DbAttenuation))
            gain -= MathF.Max(0f, obstruction.DbAttenuation);

        // The cast truncates MinGainDb, and Math.Min keeps the floor at or below 0 dB.
        int minGain = Math.Min(0, (int)profile.MinGainDb);
        if (gain < minGain)
            gain = minGain;
        if (gain > 0f)
            gain = 0f;

        ushort lowPass = CombineLowPass(obstruction.LowPassCutoffHz, AirAbsorptionLowPassCutoffHz(distance, profile));

        // Gain is rounded and clamped into sbyte range, so -200 dB is sent as -128.
        return new AudioRouteDecision(
            true,
            (sbyte)Math.Clamp(MathF.Round(gain), sbyte.MinValue, sbyte.MaxValue),
            lowPass,
            obstruction.HighPassCutoffHz,
            AudioRouteBlockReason.None);
    }

    internal static ushort AirAbsorptionLowPassCutoffHz(float distance, AudioRouteProfile profile)
    {
        // Each early return of 0 means no air-absorption filter.
        if (profile.AirAbsorptionLowPassAtMaxDistanceHz == 0)
            return 0;
        if (!float.IsFinite(profile.MaxRelayDistance) || profile.MaxRelayDistance <= 0f)
            return 0;
        if (!float.IsFinite(distance) || distance < 0f)
            return 0;

        float referenceDistance = float.IsFinite(profile.ReferenceDistance) && profile.ReferenceDistance > 0f
            ? profile.ReferenceDistance
            : 2f;
        if (distance <= referenceDistance)
            return 0;

        float distanceRange = profile.MaxRelayDistance - referenceDistance;
        // When MaxRelayDistance is not beyond the reference distance, the full configured cutoff
        // applies as soon as the reference is passed.
        if (distanceRange <= 0f)
            return profile.AirAbsorptionLowPassAtMaxDistanceHz;

        // Example: reference 2, max 42, configured 4000 Hz, distance 22 gives t = 0.5 and cutoff =
        // 18000 + (4000 - 18000)·0.5 = 11000 Hz.
        float t = MathF.Min(1f, (distance - referenceDistance) / distanceRange);
        float cutoff = AirAbsorptionEngagementCutoffHz
            + (profile.AirAbsorptionLowPassAtMaxDistanceHz - AirAbsorptionEngagementCutoffHz) * t;
        // A configured cutoff at or above 18000 Hz never engages, so 0 is returned.
        if (cutoff >= AirAbsorptionEngagementCutoffHz)
            return 0;
        if (cutoff < 1f)
            cutoff = 1f;
        if (cutoff > ushort.MaxValue)
            cutoff = ushort.MaxValue;
        return (ushort)cutoff;
    }

    private static ushort CombineLowPass(ushort a, ushort b)
    {
        if (a == 0)
            return b;
        if (b == 0)
            return a;
        return Math.Min(a, b);
    }

    /// <summary>
    /// Hard-blocks only when BlockAtDb is positive, the attenuation reaches it, and no clear ray
    /// was traced (no rays at all, or zero clear rays).
    /// </summary>
    private static bool ShouldHardBlock(AudioOcclusionResult obstruction, AudioRouteProfile profile)
    {
        if (!float.IsFinite(profile.BlockAtDb) || profile.BlockAtDb <= 0f)
            return false;
        if (!float.IsFinite(obstruction.DbAttenuation) || obstruction.DbAttenuation < profile.BlockAtDb)
            return false;
        if (obstruction.RayCount > 0 && obstruction.ClearRayCount > 0)
            return false;

        return true;
    }
}
