using System;
using Godot;
using Godot.Collections;
using ButlersMansion.Game.Physics;

namespace ButlersMansion.Game.Audio
{
    /// <summary>Static utility class for querying the static world geometry to produce attenuation values for <see cref="AudioStreamPlayer"/>s.</summary>
    public static class AudioOcclusionQuery
    {
        /// <summary>Maximum number of obstructions a ray can penetreta.</summary>
        public const int MaxHits = 4;

        /// <summary>Maximum number of rays cast for a occlusion query.</summary>
        public const int MaxSampleRays = 5;

        /// <summary>
        /// These scratch objects are reused per thread to avoid allocating on every ray. SampleRay
        /// overwrites their state before each use, so calls on one thread must not nest.
        /// </summary>
        [ThreadStatic]
        private static Array<Rid> _excludedScratch;

        [ThreadStatic]
        private static PhysicsRayQueryParameters3D _rayParamsScratch;

        /// <summary>Samples the specified <see cref="PhysicsDirectSpaceState3D"/> (queries the specified <see cref="PhysicsDirectSpaceState3D"/> for objects hit by rays cast along the specified from and to <see cref="Vector3"/>s), taking rails to account for any <see cref="AudioObstructor"/>s hit, to return an <see cref="AudioOcclusionResult"/>.</summary>
        /// <param name="space">The <see cref="PhysicsDirectSpaceState3D"/> to query.</param>
        /// <param name="from">From where, in space, to start sampling collisions.</param>
        /// <param name="to">To where, in space, to stop sampling collisions.</param>
        /// <returns>An <see cref="AudioOcclusionResult"/> indicatng the final computed occlusion.</returns>
        public static AudioOcclusionResult Sample(PhysicsDirectSpaceState3D space, Vector3 from, Vector3 to)
            => Sample(space, from, to, AudioOcclusionQueryOptions.Default);

        /// <summary>Samples the specified <see cref="PhysicsDirectSpaceState3D"/> (queries the specified <see cref="PhysicsDirectSpaceState3D"/> for objects hit by rays cast along the specified from and to <see cref="Vector3"/>s), taking rails to account for any <see cref="AudioObstructor"/>s hit, to return an <see cref="AudioOcclusionResult"/>.</summary>
        /// <param name="space">The <see cref="PhysicsDirectSpaceState3D"/> to query.</param>
        /// <param name="from">From where, in space, to start sampling collisions.</param>
        /// <param name="to">To where, in space, to stop sampling collisions.</param>
        /// <param name="options">The <see cref="AudioOcclusionQueryOptions"/> to configure the sample with.</param>
        /// <returns>An <see cref="AudioOcclusionResult"/> indicatng the final computed occlusion.</returns>
        public static AudioOcclusionResult Sample(PhysicsDirectSpaceState3D space, Vector3 from, Vector3 to, AudioOcclusionQueryOptions options)
        {
            // The stack buffers are sized to the fixed maximum, and only the first sampleCount
            // entries are filled and passed on.
            Span<Vector3> offsets = stackalloc Vector3[MaxSampleRays];
            int sampleCount = BuildSampleOffsets(from, to, options, offsets);
            Span<AudioOcclusionRayResult> rays = stackalloc AudioOcclusionRayResult[MaxSampleRays];
            for (int i = 0; i < sampleCount; i++)
                rays[i] = SampleRay(space, from + offsets[i], to + offsets[i]);

            return AudioOcclusionMixer.Combine(
                rays[..sampleCount],
                options.EffectivePartialOcclusionBlend);
        }

        /// <summary>Samples the specified <see cref="PhysicsDirectSpaceState3D"/> (queries the specified <see cref="PhysicsDirectSpaceState3D"/> for objects hit by rays cast along the specified from and to <see cref="Vector3"/>s), taking rails to account for any <see cref="AudioObstructor"/>s hit, to return an <see cref="AudioOcclusionDebugSample"/>.</summary>
        /// <param name="space">The <see cref="PhysicsDirectSpaceState3D"/> to query.</param>
        /// <param name="from">From where, in space, to start sampling collisions.</param>
        /// <param name="to">To where, in space, to stop sampling collisions.</param>
        /// <param name="options">The <see cref="AudioOcclusionQueryOptions"/> to configure the sample with.</param>
        /// <returns>An <see cref="AudioOcclusionDebugSample"/> holding the final computed occlusion and the individual rays.</returns>
        public static AudioOcclusionDebugSample SampleDebug(PhysicsDirectSpaceState3D space, Vector3 from, Vector3 to, AudioOcclusionQueryOptions options)
        {
            // This matches Sample step for step so that debug output equals the real result, and
            // it also keeps each ray's endpoints.
            Span<Vector3> offsets = stackalloc Vector3[MaxSampleRays];
            int sampleCount = BuildSampleOffsets(from, to, options, offsets);
            Span<AudioOcclusionRayResult> rays = stackalloc AudioOcclusionRayResult[MaxSampleRays];
            AudioOcclusionDebugRay[] debugRays = new AudioOcclusionDebugRay[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                Vector3 sampleFrom = from + offsets[i];
                Vector3 sampleTo = to + offsets[i];
                AudioOcclusionRayResult result = SampleRay(space, sampleFrom, sampleTo);
                rays[i] = result;
                debugRays[i] = new AudioOcclusionDebugRay(sampleFrom, sampleTo, result);
            }
            return new AudioOcclusionDebugSample(
                AudioOcclusionMixer.Combine(rays[..sampleCount], options.EffectivePartialOcclusionBlend),
                debugRays);
        }

        private static int BuildSampleOffsets(Vector3 from, Vector3 to, AudioOcclusionQueryOptions options, Span<Vector3> offsets)
        {
            int sampleCount = 1;
            offsets[0] = Vector3.Zero;

            // The side direction is taken from the horizontal projection, so a purely vertical
            // path has no right vector and skips the side rays.
            Vector3 flatForward = new(to.X - from.X, 0f, to.Z - from.Z);
            if (flatForward.LengthSquared() > 0.0001f && options.EffectiveHorizontalSampleRadius > 0f)
            {
                // Up crossed with the flat forward gives a horizontal perpendicular. The outer
                // Normalized guards against float drift.
                Vector3 right = Vector3.Up.Cross(flatForward.Normalized()).Normalized();
                offsets[sampleCount++] = right * options.EffectiveHorizontalSampleRadius;
                offsets[sampleCount++] = -right * options.EffectiveHorizontalSampleRadius;
            }

            // The vertical pair is independent of direction, so it is added even when the side
            // rays are skipped. In total there are 1, 3 or 5 rays.
            if (options.EffectiveVerticalSampleRadius > 0f)
            {
                offsets[sampleCount++] = Vector3.Up * options.EffectiveVerticalSampleRadius;
                offsets[sampleCount++] = -Vector3.Up * options.EffectiveVerticalSampleRadius;
            }

            // This cap is only a guard. The branches above write at most MaxSampleRays offsets, so
            // the buffer must hold at least 5.
            return Math.Min(sampleCount, offsets.Length);
        }

        private static AudioOcclusionRayResult SampleRay(PhysicsDirectSpaceState3D space, Vector3 from, Vector3 to)
        {
            // The exclusion list is cleared per ray, so each ray can walk through the same
            // colliders again.
            Array<Rid> excluded = _excludedScratch ??= new Array<Rid>();
            excluded.Clear();

            // Layer 8 (value 128) — static world geometry.
            const uint AudioOcclusionLayer = PhysicsLayers.VoiceObstruction;

            // The mask and collide flags are set only when the object is first created. From, To
            // and Exclude are rewritten on every call because the object is shared.
            PhysicsRayQueryParameters3D queryParams = _rayParamsScratch ??= new PhysicsRayQueryParameters3D
            {
                CollisionMask         = AudioOcclusionLayer,
                CollideWithAreas      = false,
                CollideWithBodies     = true,
            };
            queryParams.From    = from;
            queryParams.To      = to;
            queryParams.Exclude = excluded;

            float dbAttenuation = 0f;
            ushort lowPassCutoffHz = 0;
            ushort highPassCutoffHz = 0;
            int hitCount = 0;

            // Each pass finds the nearest remaining hit and then excludes it, so at most MaxHits
            // obstructions are walked, in order along the ray.
            for (int i = 0; i < MaxHits; i++)
            {
                Dictionary hit = space.IntersectRay(queryParams);
                if (hit.Count is 0)
                    break;

                // Colliders that are not AudioObstructor are still excluded, but they add no loss
                // and do not count as hits.
                if (hit["collider"].As<GodotObject>() is AudioObstructor obstructor)
                {
                    dbAttenuation += obstructor.EffectiveDbAttenuation;
                    ushort hitLowPassCutoffHz = obstructor.EffectiveLowPassCutoffHz;
                    // Takes the lowest nonzero low-pass cutoff, and 0 stays as "no filter" until
                    // one is set. The high-pass keeps the highest cutoff, so both steps keep the
                    // most restrictive filter.
                    if (hitLowPassCutoffHz > 0 && (lowPassCutoffHz is 0 || hitLowPassCutoffHz < lowPassCutoffHz))
                        lowPassCutoffHz = hitLowPassCutoffHz;
                    highPassCutoffHz = Math.Max(highPassCutoffHz, obstructor.EffectiveHighPassCutoffHz);
                    hitCount++;
                }

                // Without this exclusion the next query would return the same collider and the
                // loop would count it again. The engine copies the list when Exclude is set, so it
                // is set again after each add.
                excluded.Add(hit["rid"].AsRid());
                queryParams.Exclude = excluded;
            }

            return new AudioOcclusionRayResult(
                dbAttenuation,
                lowPassCutoffHz,
                highPassCutoffHz,
                hitCount);
        }
    }
}
