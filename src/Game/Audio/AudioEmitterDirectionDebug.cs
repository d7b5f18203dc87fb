/*
 * Immutable value record bundling an enabled flag, origin, forward and target vectors, cone angle,
 * losses and alignment.
 */
using Godot;

namespace ButlersMansion.Game.Audio;

public readonly record struct AudioEmitterDirectionDebug(
    bool Enabled,
    Vector3 Origin,
    Vector3 Forward,
    Vector3 Target,
    float ConeAngleDegrees,
    float RearDbLoss,
    float DirectionalDbLoss,
    float Alignment);
