using Godot;

namespace ButlersMansion.Game.Audio;

/// <summary>
/// Acoustic-route output: the route distance, its obstruction, the portals it passes through,
/// the points along the path and a fingerprint identifying the kind of route.
/// </summary>
public readonly record struct AudioAcousticRoute(
    float Distance,
    AudioOcclusionResult Obstruction,
    string[] PortalIds,
    Vector3[] PathPoints,
    ushort Fingerprint)
{
    /// <summary>Sentinel "no route" fingerprint.</summary>
    public const ushort SilentFingerprint = 0;

    /// <summary>Fingerprint for a direct line-of-sight route with no portals.</summary>
    public const ushort DirectFingerprint = 1;

    /// <summary>
    /// Lowest fingerprint for routes through portals, since 0 and 1 are reserved for silent and
    /// direct routes.
    /// </summary>
    public const ushort MinGraphFingerprint = 2;
}
