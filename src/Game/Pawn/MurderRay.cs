/*
 * Pairs a start and end point in world space as one ray.
 */
using Godot;

namespace ButlersMansion.Game.Pawn;

public readonly record struct MurderRay(Vector3 From, Vector3 To);
