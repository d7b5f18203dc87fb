/*
 * Holds counts of the audio portal graph's portals, junctions, zones and anchors, the anchors near
 * the source and listener, the nearest of each with its node name, and the points and segments to
 * draw; Empty gives the zeroed value.
 */
using System;
using Godot;

namespace ButlersMansion.Game.Audio;

public readonly record struct AudioPortalGraphDebug(
    int PortalCount,
    int JunctionCount,
    int ZoneCount,
    int AnchorCount,
    int SourceAnchorsInRange,
    int SourceAnchorsVisible,
    int ListenerAnchorsInRange,
    int ListenerAnchorsVisible,
    int TraversablePortalCount,
    float NearestSourceAnchorDistance,
    string NearestSourceNode,
    float NearestListenerAnchorDistance,
    string NearestListenerNode,
    Vector3[] AnchorPoints,
    Vector3[] PortalSegments)
{
    /// <summary>
    /// Distances are positive infinity, which every finite distance is less than, and the arrays
    /// are empty rather than null.
    /// </summary>
    public static AudioPortalGraphDebug Empty { get; } = new(
        0,
        0,
        0,
        0,
        0,
        0,
        0,
        0,
        0,
        float.PositiveInfinity,
        string.Empty,
        float.PositiveInfinity,
        string.Empty,
        Array.Empty<Vector3>(),
        Array.Empty<Vector3>());
}
