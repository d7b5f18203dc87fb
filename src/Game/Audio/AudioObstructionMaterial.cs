namespace ButlersMansion.Game.Audio;

/// <summary>
///     Editor-authored material used to derive low-pass filtering for gameplay audio.
///     This does not drive GPU absorption and should not be confused with visual/physics materials.
/// </summary>
public enum AudioObstructionMaterial
{
    /// <summary>
    /// Custom comes first and is the default for unset materials.
    /// </summary>
    Custom,
    Curtain,
    ThinDoor,
    HeavyDoor,
    Glass,
    InteriorWall,
    ExteriorWall,
    FloorCeiling
}
