/*
 * Bundles one route's debug data: the selected kind, distance and decision, plus the direct and
 * portal alternatives with their decisions.
 */
namespace ButlersMansion.Game.Audio;

public readonly record struct AudioRouteDebugSample(
    AudioRouteDebugKind SelectedKind,
    float SelectedDistance,
    AudioRouteDecision SelectedDecision,
    float DirectDistance,
    AudioOcclusionDebugSample DirectSample,
    AudioRouteDecision DirectDecision,
    int PortalCount,
    int JunctionCount,
    AudioPortalGraphDebug PortalGraph,
    bool HasPortalRoute,
    AudioAcousticRoute PortalRoute,
    AudioRouteDecision PortalDecision);
