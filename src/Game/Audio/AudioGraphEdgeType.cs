/*
 * Kinds of edge in the audio graph: endpoint, air segment or portal crossing.
 */
namespace ButlersMansion.Game.Audio;

internal enum AudioGraphEdgeType
{
    Endpoint,
    AirSegment,
    PortalCrossing
}
