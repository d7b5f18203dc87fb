namespace ButlersMansion.Game.Voice;

using Godot;
using Godot.Collections;
using ButlersMansion.Game.Physics;

/// <summary>
/// Pure-geometry obstruction query: walks a physics ray and sums the attenuation of every
/// <see cref="VoiceObstructor"/> it passes through.
/// </summary>
public static class VoiceObstructionQuery
{
    /// <summary>
    /// Outcome of walking the ray from listener to source.
    /// </summary>
    public readonly record struct Result(
        float DbAttenuation,
        ushort CutoffHz,
        int HitCount);

    /// <summary>
    /// Bound on the number of ray intersections walked per sample.
    /// </summary>
    public const int MaxHits = 4;

    /// <summary>
    /// Walks a 3D physics ray from <paramref name="from"/> to <paramref name="to"/> over the
    /// scene's direct space state, summing the attenuation of each <see cref="VoiceObstructor"/>
    /// hit and keeping the lowest non-zero low-pass cutoff. Bounded at <see cref="MaxHits"/>
    /// intersections.
    /// </summary>
    public static Result Sample(PhysicsDirectSpaceState3D space, Vector3 from, Vector3 to)
    {
        var exclude = new Array<Rid>();
        var query = new PhysicsRayQueryParameters3D
        {
            From = from,
            To = to,
            CollisionMask = PhysicsLayers.VoiceObstruction,
            CollideWithAreas = false,
            CollideWithBodies = true,
            // Colliders already hit are appended here so the next cast goes past them.
            Exclude = exclude,
        };

        var db = 0f;
        ushort cutoff = 0;
        var hits = 0;

        // Obstructors past the MaxHits-th intersection never contribute.
        for (var i = 0; i < MaxHits; i++)
        {
            var hit = space.IntersectRay(query);
            if (hit.Count == 0)
            {
                break;
            }

            // Other colliders still use up a cast and add nothing; HitCount counts only
            // obstructors.
            if (hit["collider"].As<GodotObject>() is VoiceObstructor obs)
            {
                // Two 10 dB doors give 20 dB.
                db += obs.DbAttenuation;
                // Zero means no filter; the lowest non-zero cutoff wins, e.g. 8000 and 2000 give
                // 2000.
                if (obs.LowPassCutoffHz > 0 &&
                    (cutoff == 0 || obs.LowPassCutoffHz < cutoff))
                {
                    cutoff = obs.LowPassCutoffHz;
                }

                hits++;
            }

            // Every cast restarts at from; excluding this RID lets the next cast reach the
            // collider behind it instead of the same hit.
            exclude.Add(hit["rid"].AsRid());
            query.Exclude = exclude;
        }

        return new Result(db, cutoff, hits);
    }
}
