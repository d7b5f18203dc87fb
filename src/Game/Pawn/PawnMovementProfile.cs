using System;

namespace ButlersMansion.Game.Pawn;

/// <summary>
/// Frozen headless integration tuning for pawn movement: walk/run/crouch speeds, horizontal
/// accel/decel, gravity, and the crouch-norm transition rate. Carried by value in
/// <see cref="PawnSnapshot"/>; all built-in tuning reaches pawn through this record. Dev-only
/// surfaces (super-run bonus) are applied by the gameplay autoload as a frozen overlay, never here.
/// </summary>
public readonly record struct PawnMovementProfile(
    float WalkSpeed,
    float RunSpeed,
    float CrouchSpeed,
    float Acceleration,
    float Deceleration,
    float Gravity,
    float CrouchTransitionSpeed)
{
    /// <summary>
    /// These constants double as per-field fallbacks in Normalized, so changing one changes both
    /// Default and what bad values sanitize to.
    /// </summary>
    public const float DefaultWalkSpeed = 2.2f;
    public const float DefaultRunSpeed = 4.8f;
    public const float DefaultCrouchSpeed = 1.0f;
    public const float DefaultAcceleration = 50f;
    public const float DefaultDeceleration = 60f;
    public const float DefaultGravity = 20f;
    public const float DefaultCrouchTransitionSpeed = 9f;

    /// <summary>The pawn's prior built-in tuning, bit-for-bit.</summary>
    public static PawnMovementProfile Default { get; } = new(
        DefaultWalkSpeed,
        DefaultRunSpeed,
        DefaultCrouchSpeed,
        DefaultAcceleration,
        DefaultDeceleration,
        DefaultGravity,
        DefaultCrouchTransitionSpeed);

    /// <summary>
    /// Mirrors pawn's <c>NonNegativeFloat</c>/<c>PositiveFloat</c> sanitization: walk/run/crouch may
    /// be zero (idle, run disabled while crouching); accel/decel/gravity/crouch-rate must be > 0.
    /// </summary>
    public PawnMovementProfile Normalized()
    {
        // Each field is checked on its own. One NaN, infinite or out-of-range value falls back to
        // its own default while the other fields are kept.
        return new PawnMovementProfile(
            NonNegativeOr(WalkSpeed, DefaultWalkSpeed),
            NonNegativeOr(RunSpeed, DefaultRunSpeed),
            NonNegativeOr(CrouchSpeed, DefaultCrouchSpeed),
            PositiveOr(Acceleration, DefaultAcceleration),
            PositiveOr(Deceleration, DefaultDeceleration),
            PositiveOr(Gravity, DefaultGravity),
            PositiveOr(CrouchTransitionSpeed, DefaultCrouchTransitionSpeed));
    }

    /// <summary>
    /// Lerped speed from <see cref="WalkSpeed"/>/<see cref="RunSpeed"/> (standing) to
    /// <see cref="CrouchSpeed"/> by the clamped crouch progress.
    /// </summary>
    public float SpeedFor(bool isRunning, float crouchProgress)
    {
        var baseSpeed = isRunning ? RunSpeed : WalkSpeed;
        var progress = Math.Clamp(crouchProgress, 0f, 1f);
        // Fields are used as stored, not sanitized. With walk 2.2, crouch 1.0 and progress 0.5
        // this gives 1.6; running gives 4.8 + (1.0 − 4.8) × 0.5 = 2.9.
        return baseSpeed + (CrouchSpeed - baseSpeed) * progress;
    }

    /// <summary>Horizontal acceleration <see cref="Acceleration"/> when there is input, else <see cref="Deceleration"/>.</summary>
    public float HorizontalMoveRate(bool hasMoveInput)
    {
        return hasMoveInput ? Acceleration : Deceleration;
    }

    /// <summary>
    /// Scales every horizontal speed/accel/decel by <paramref name="multiplier"/> (≥1, non-finite
    /// or &lt;1 → 1). Gravity and crouch rate are untouched: vertical feel stays identical so only
    /// ground travel gets faster.
    /// </summary>
    public PawnMovementProfile WithHorizontalMultiplier(float multiplier)
    {
        // Sanitizing first keeps a NaN or negative field from being scaled into the result.
        var n = Normalized();
        // NaN, infinity and anything below 1 become 1, so this never slows movement. A multiplier
        // of 2 turns the default walk of 2.2 into 4.4.
        var m = float.IsFinite(multiplier) ? Math.Max(1f, multiplier) : 1f;
        return new PawnMovementProfile(
            n.WalkSpeed * m,
            n.RunSpeed * m,
            n.CrouchSpeed * m,
            n.Acceleration * m,
            n.Deceleration * m,
            n.Gravity,
            n.CrouchTransitionSpeed);
    }

    private static float NonNegativeOr(float value, float fallback) =>
        float.IsFinite(value) && value >= 0f ? value : fallback;

    private static float PositiveOr(float value, float fallback) =>
        float.IsFinite(value) && value > 0f ? value : fallback;
}
