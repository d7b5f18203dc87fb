namespace ButlersMansion.Game.Audio;

using System;
using System.Linq;
using Godot;

/// <summary>
/// Controls how a simulated audio query samples possible source/listener paths.
/// Radii are clamped to zero when invalid.
/// </summary>
public readonly record struct AudioOcclusionQueryOptions(
  float HorizontalSampleRadius,
  float VerticalSampleRadius,
  float PartialOcclusionBlend
)
{
  /// <summary>
  /// These values are already in range, so the Effective properties return them unchanged.
  /// </summary>
  public static AudioOcclusionQueryOptions Default { get; } =
    new(
      HorizontalSampleRadius: 0.35f,
      VerticalSampleRadius: 0.2f,
      PartialOcclusionBlend: 0.35f
    );

  public float EffectiveHorizontalSampleRadius
  {
    get
    {
      // NaN and both infinities become 0, since MathF.Max would pass NaN and +Infinity through;
      // negatives also become 0, e.g. -0.5 gives 0.
      return float.IsFinite(this.HorizontalSampleRadius)
        ? MathF.Max(0f, this.HorizontalSampleRadius)
        : 0f;
    }
  }

  public float EffectiveVerticalSampleRadius
  {
    get
    {
      return float.IsFinite(this.VerticalSampleRadius)
        ? MathF.Max(0f, this.VerticalSampleRadius)
        : 0f;
    }
  }

  public float EffectivePartialOcclusionBlend
  {
    get
    {
      // Kept within 0 to 1, and non-finite input gives 0: 1.4 gives 1, -0.2 gives 0.
      return float.IsFinite(this.PartialOcclusionBlend)
        ? Math.Clamp(this.PartialOcclusionBlend, 0f, 1f)
        : 0f;
    }
  }
}

/// <summary>
/// Result for one propagation ray selected by <see cref="AudioOcclusionQueryOptions"/>.
/// </summary>
public readonly record struct AudioOcclusionRayResult(
  float DbAttenuation,
  ushort LowPassCutoffHz,
  ushort HighPassCutoffHz,
  int HitCount
)
{
  public static AudioOcclusionRayResult Clear { get; } = new(0f, 0, 0, 0);
}

/// <summary>
/// Aggregate occlusion result over all sampled rays.
/// </summary>
public readonly record struct AudioOcclusionResult(
  float DbAttenuation,
  ushort LowPassCutoffHz,
  ushort HighPassCutoffHz,
  int HitCount,
  int RayCount,
  int ClearRayCount
)
{
  public static AudioOcclusionResult Clear(int rayCount = 1)
  {
    // Every ray counts as clear, so ClearRayCount equals RayCount; a negative count becomes 0,
    // e.g. Clear(-3) gives 0 rays.
    return new(0f, 0, 0, 0, Math.Max(0, rayCount), Math.Max(0, rayCount));
  }
}

/// <summary>
/// A single sampled ray together with its result, for debugging.
/// </summary>
public readonly record struct AudioOcclusionDebugRay(
  Vector3 From,
  Vector3 To,
  AudioOcclusionRayResult Result
);

/// <summary>
/// Combined result together with the individual rays that produced it.
/// </summary>
public readonly record struct AudioOcclusionDebugSample(
  AudioOcclusionResult Combined,
  AudioOcclusionDebugRay[] Rays
);
