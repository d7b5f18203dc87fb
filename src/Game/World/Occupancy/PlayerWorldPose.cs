using Godot;

namespace ButlersMansion.Game.World.Occupancy;

/// <summary>
/// Where a pawn stands in the world: feet position, body yaw, camera pitch (radians) and whether
/// it crouches.
/// </summary>
public readonly record struct PlayerWorldPose(Vector3 Position, float Yaw, float Pitch, bool IsCrouching);
