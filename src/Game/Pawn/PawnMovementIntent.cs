using Godot;

namespace ButlersMansion.Game.Pawn;

/// <summary>
/// A frozen, per-tick snapshot of the two-axis local movement request the gameplay autoload poses
/// to the pawn domain agent. <see cref="Move"/> is the raw analog vector (magnitude 0..1); pawn
/// normalizes it before integration. <see cref="InputAllowed"/> false clamps the step to zero
/// velocity (bootstrap/transition freeze) while the snapshot freeze bits still publish.
/// </summary>
public readonly record struct PawnMovementIntent(
    Vector2 Move,
    bool RunHeld,
    bool CrouchHeld,
    bool DevSuperRunHeld,
    bool InputAllowed)
{
    /// <summary>A fully-zeroed, blocked intent (frozen tick input).</summary>
    public static PawnMovementIntent Blocked { get; } =
        new(Vector2.Zero, RunHeld: false, CrouchHeld: false, DevSuperRunHeld: false, InputAllowed: false);

    /// <summary>True when the raw two-axis request is non-zero (before clamping).</summary>
    public bool HasMoveInput => Move != Vector2.Zero;

    /// <summary>
    /// Returns a copy of this intent with <see cref="Move"/> length-clamped to ≤1.
    /// Direction is preserved exactly.
    /// </summary>
    public PawnMovementIntent Normalized()
    {
        var m = Move;
        var len = m.Length();
        // Only lengths above 1 are rescaled. A keyboard diagonal (1,1) has length about 1.414 and
        // becomes about (0.707,0.707). Partial analog tilt keeps its magnitude, and a NaN length
        // fails both tests, so Move is returned as is.
        return len > 1f && len > 0f ? this with { Move = m / len } : this;
    }
}
