/*
 * Debug categories for an audio route: blocked, direct, or through the graph.
 */
namespace ButlersMansion.Game.Audio;

public enum AudioRouteDebugKind
{
    Blocked,
    Direct,
    GraphPath
}
