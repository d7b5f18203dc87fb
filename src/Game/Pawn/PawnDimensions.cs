/*
 * Holds a pawn's body and camera heights for standing and crouching, and picks the value matching
 * the current crouch state.
 */
namespace ButlersMansion.Game.Pawn;

public readonly record struct PawnDimensions(
    float StandingHeight,
    float CrouchHeight,
    float StandingCameraY,
    float CrouchCameraY)
{
    public const float DefaultStandingHeight = 1.8f;
    public const float DefaultCrouchHeight = 1.0f;
    public const float DefaultStandingCameraY = 1.8f;
    public const float DefaultCrouchCameraY = 1.0f;

    public static PawnDimensions Default => new(
        DefaultStandingHeight,
        DefaultCrouchHeight,
        DefaultStandingCameraY,
        DefaultCrouchCameraY);

    public float CameraY(bool crouching) => crouching ? CrouchCameraY : StandingCameraY;

    /// <summary>
    /// Halves the chosen body height, so the defaults give 0.9 standing and 0.5 crouching.
    /// </summary>
    public float BodyHalfHeight(bool crouching) => (crouching ? CrouchHeight : StandingHeight) * 0.5f;
}
