/*
 * Reduces several per-ray occlusion results to one by cleaning each ray, picking the least
 * obstructed one, and pulling its attenuation toward the average of all rays by a blend factor.
 * Filter cutoffs come from the chosen ray, and hit counts are totalled over all rays.
 */
using System;
using ButlersMansion.Game.Audio;

namespace ButlersMansion.Game.Voice;

public static class VoiceObstructionMixer
{
	public static AudioOcclusionResult Combine(ReadOnlySpan<AudioOcclusionRayResult> rays, float partialOcclusionBlend)
	{
		if (rays.Length == 0)
		{
			return AudioOcclusionResult.Clear(0);
		}

		// A NaN or infinite blend falls back to 0, which keeps only the best ray's attenuation.
		float blend = float.IsFinite(partialOcclusionBlend) ? Math.Clamp(partialOcclusionBlend, 0.0f, 1.0f) : 0.0f;
		AudioOcclusionRayResult best = Sanitize(rays[0]);
		float sum = 0.0f;
		int totalHitCount = 0;
		int unobstructedCount = 0;

		for (int index = 0; index < rays.Length; index++)
		{
			AudioOcclusionRayResult current = Sanitize(rays[index]);
			sum += current.DbAttenuation;
			totalHitCount += current.HitCount;
			if (current.HitCount == 0)
			{
				unobstructedCount++;
			}

			if (IsLessObstructed(current, best))
			{
				best = current;
			}
		}

		float average = sum / rays.Length;
		// Linear interpolation: best 2 dB, average 6 dB and blend 0.5 give 4 dB.
		float attenuation = best.DbAttenuation + ((average - best.DbAttenuation) * blend);
		return new AudioOcclusionResult(
			attenuation,
			best.LowPassCutoffHz,
			best.HighPassCutoffHz,
			totalHitCount,
			rays.Length,
			unobstructedCount);
	}

	private static bool IsLessObstructed(AudioOcclusionRayResult candidate, AudioOcclusionRayResult currentBest)
	{
		// Attenuations within 0.001 dB count as equal and fall through to the tie-breakers: fewer
		// hits, then higher low-pass cutoff (0 ranks highest), then lower high-pass cutoff.
		if (candidate.DbAttenuation < currentBest.DbAttenuation - 0.001f)
		{
			return true;
		}
		if (candidate.DbAttenuation > currentBest.DbAttenuation + 0.001f)
		{
			return false;
		}

		if (candidate.HitCount != currentBest.HitCount)
		{
			return candidate.HitCount < currentBest.HitCount;
		}

		int candidateLowPass = candidate.LowPassCutoffHz != 0 ? candidate.LowPassCutoffHz : int.MaxValue;
		int currentLowPass = currentBest.LowPassCutoffHz != 0 ? currentBest.LowPassCutoffHz : int.MaxValue;
		if (candidateLowPass != currentLowPass)
		{
			return candidateLowPass > currentLowPass;
		}

		return candidate.HighPassCutoffHz < currentBest.HighPassCutoffHz;
	}

	private static AudioOcclusionRayResult Sanitize(AudioOcclusionRayResult ray)
	{
		// Non-finite or negative attenuation and negative hit counts become 0 before they are
		// summed.
		return new AudioOcclusionRayResult(
			float.IsFinite(ray.DbAttenuation) ? MathF.Max(0.0f, ray.DbAttenuation) : 0.0f,
			ray.LowPassCutoffHz,
			ray.HighPassCutoffHz,
			Math.Max(0, ray.HitCount));
	}
}
