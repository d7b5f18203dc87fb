/*
 * Audio graph nodes come in two kinds: portal anchors or junctions.
 */
namespace ButlersMansion.Game.Audio;

internal enum AudioGraphNodeKind
{
    PortalAnchor,
    Junction
}
