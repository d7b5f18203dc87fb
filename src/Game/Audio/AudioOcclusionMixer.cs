/*
 * Reduces several per-ray occlusion samples to one result. Each ray is sanitized first, the least
 * obstructed ray is picked as the base, and its attenuation is pulled toward the average of all
 * rays by a clamped blend factor. Filter cutoffs come from the chosen ray alone, while hit counts
 * and clear-ray counts are totalled over every ray.
 */
using System;

namespace ButlersMansion.Game.Audio
{
    /// <summary>Utility class for mixing together multiple <see cref="AudioOcclusionRayResult"/>s into an <see cref="AudioOcclusionResult"/>.</summary>
    public static class AudioOcclusionMixer
    {
        /// <summary>
        /// Attenuations within this many dB of each other count as tied, so the tie-breakers below
        /// decide.
        /// </summary>
        private const float EPSILON = 0.001f;

        /// <summary>Combines multiple <see cref="AudioOcclusionRayResult"/>s into an <see cref="AudioOcclusionResult"/>.</summary>
        /// <param name="rays">The rays.</param>
        /// <param name="partialOcclusionBlend">See: <see cref="AudioOcclusionQueryOptions.PartialOcclusionBlend"/>.</param>
        /// <returns>An <see cref="AudioOcclusionResult"/>.</returns>
        public static AudioOcclusionResult Combine(ReadOnlySpan<AudioOcclusionRayResult> rays, float partialOcclusionBlend)
        {
            // Returning here also keeps the division by rays.Length below from dividing by zero.
            if (rays.Length is 0)
                return AudioOcclusionResult.Clear(0);

            // NaN or infinity becomes 0, so only the least obstructed ray's attenuation is used.
            float blend = float.IsFinite(partialOcclusionBlend)
                ? Math.Clamp(partialOcclusionBlend, 0f, 1f)
                : 0f;

            AudioOcclusionRayResult leastObstructedRay = Sanitize(rays[0]);
            float dbAttenuationSum = 0f;
            int totalHitCount = 0;
            int clearRayCount = 0;

            for (int i = 0; i < rays.Length; i++)
            {
                AudioOcclusionRayResult ray = Sanitize(rays[i]);
                dbAttenuationSum += ray.DbAttenuation;
                totalHitCount += ray.HitCount;
                if (ray.HitCount is 0)
                    clearRayCount += 1;

                if (IsLessObstructed(ray, leastObstructedRay))
                    leastObstructedRay = ray;
            }

            // Example: rays of 2, 6 and 10 dB give an average of 6. With blend 0.5 the result is 2
            // + (6 - 2) * 0.5 = 4 dB.
            float averageAttenuation = dbAttenuationSum / rays.Length;
            return new AudioOcclusionResult(
                leastObstructedRay.DbAttenuation + (averageAttenuation - leastObstructedRay.DbAttenuation) * blend,
                leastObstructedRay.LowPassCutoffHz,
                leastObstructedRay.HighPassCutoffHz,
                totalHitCount,
                rays.Length,
                clearRayCount);
        }

        private static bool IsLessObstructed(AudioOcclusionRayResult candidate, AudioOcclusionRayResult currentBest)
        {
            if (candidate.DbAttenuation < currentBest.DbAttenuation - EPSILON)
                return true;

            if (candidate.DbAttenuation > currentBest.DbAttenuation + EPSILON)
                return false;

            if (candidate.HitCount != currentBest.HitCount)
                return candidate.HitCount < currentBest.HitCount;

            // A low-pass cutoff of 0 means no filter, so it is ranked as the highest cutoff and
            // beats any real one.
            int candidateCutoff = candidate.LowPassCutoffHz > 0 ? candidate.LowPassCutoffHz : int.MaxValue;
            int bestCutoff = currentBest.LowPassCutoffHz > 0 ? currentBest.LowPassCutoffHz : int.MaxValue;
            if (candidateCutoff != bestCutoff)
                return candidateCutoff > bestCutoff;

            // A lower high-pass cutoff wins. On a full tie, the earlier ray stays the best.
            return candidate.HighPassCutoffHz < currentBest.HighPassCutoffHz;
        }

        private static AudioOcclusionRayResult Sanitize(AudioOcclusionRayResult ray)
        {
            // Non-finite or negative attenuation becomes 0 and negative hit counts become 0.
            // Cutoffs pass through unchanged.
            return new AudioOcclusionRayResult(
                float.IsFinite(ray.DbAttenuation) ? MathF.Max(0f, ray.DbAttenuation) : 0f,
                ray.LowPassCutoffHz,
                ray.HighPassCutoffHz,
                Math.Max(0, ray.HitCount));
        }
    }
}
