/*
 * Holds a baked acoustic graph for the current arena scene and answers route, occlusion and debug
 * queries against the live 3D physics space. RegisterFromScene bakes immediately and also queues a
 * second bake, which _PhysicsProcess runs once on the next physics tick unless the root was freed.
 * ResetForSceneSwap drops the graph and cancels any queued bake. Each query reads DirectSpaceState
 * from the viewport's world at call time. Without it, route lookup fails, occlusion reports clear,
 * and debug line checks report blocked.
 */
using ButlersMansion.Core;
using ButlersMansion.Core.Logging;
using ButlersMansion.Game.Audio;
using ButlersMansion.Game.World;
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Match.Audio;

/// <summary>
/// Match-local audio propagation layer. Bakes authored room portals, junctions, and zones from the arena scene,
/// then answers route, occlusion, and debug queries for match consumers.
/// </summary>
public partial class MatchAudioPropagation : MatchSystem, IMatchSceneResettable
{
    /// <summary>
    /// Replaced wholesale by each bake and by reset. Queries read it per call and return early when
    /// it has no routes.
    /// </summary>
    AudioAcousticGraph _graph = AudioAcousticGraph.Empty;

    /// <summary>
    /// Root for the queued second bake. It is only meaningful while _pendingRebuild is set.
    /// </summary>
    Node? _pendingSceneRoot;
    bool _pendingRebuild;

    public override void _PhysicsProcess(double delta)
    {
        if (!_pendingRebuild) return;

        // The flag and root are cleared before the validity check, so a null or freed root drops
        // the rebuild instead of retrying every tick.
        _pendingRebuild = false;
        var root = _pendingSceneRoot;
        _pendingSceneRoot = null;

        if (root is null || !GodotObject.IsInstanceValid(root))
            return;

        RebuildGraph(root);
    }

    public int SceneResetOrder => MatchLifecycleResetOrder.SceneAudioPropagation;

    /// <summary>Bakes the graph now and again after Godot has finished adding the new arena scene.</summary>
    public void RegisterFromScene(Node sceneRoot)
    {
        RebuildGraph(sceneRoot);
        // The queued rebuild overwrites the immediate bake on the next physics tick, once the
        // scene is fully in the tree.
        _pendingSceneRoot = sceneRoot;
        _pendingRebuild = true;
    }

    public void ResetForSceneSwap()
    {
        _graph = AudioAcousticGraph.Empty;
        // Cancelling here stops a queued rebuild of the old root from replacing the cleared graph
        // after the swap.
        _pendingSceneRoot = null;
        _pendingRebuild = false;
    }

    public bool TryFindGraphRoute(
        Vector3 source,
        Vector3 listener,
        AudioOcclusionQueryOptions options,
        float maxRouteDistance,
        out AudioAcousticRoute route)
    {
        // Every false return leaves route at default.
        route = default;
        if (!_graph.HasRoutes)
            return false;

        var space = GetViewport()?.FindWorld3D()?.DirectSpaceState;
        if (space is null)
            return false;

        // Line-of-sight, occlusion sampling and portal state are passed as callbacks bound to this
        // call's space and options, so the graph itself holds no physics state.
        return _graph.TryFindRoute(
            source,
            listener,
            (from, to) => AudioAcousticGraph.HasClearAudioLine(space, from, to),
            (from, to) => AudioOcclusionQuery.Sample(space, from, to, options),
            IsPortalOpen,
            out route,
            maxRouteDistance);
    }

    public AudioPortalGraphDebug CreateDebugSnapshot(Vector3 source, Vector3 listener)
    {
        if (!_graph.HasRoutes)
            return AudioPortalGraphDebug.Empty;

        var space = GetViewport()?.FindWorld3D()?.DirectSpaceState;
        return _graph.CreateDebugSnapshot(
            source,
            listener,
            space is null
                ? (_, _) => false
                : (from, to) => AudioAcousticGraph.HasClearAudioLine(space, from, to),
            IsPortalOpen);
    }

    public AudioOcclusionResult SampleOcclusion(Vector3 source, Vector3 listener, AudioOcclusionQueryOptions options)
    {
        var space = GetViewport()?.FindWorld3D()?.DirectSpaceState;
        return space is null
            ? AudioOcclusionResult.Clear()
            : AudioOcclusionQuery.Sample(space, source, listener, options);
    }

    public AudioOcclusionDebugSample SampleOcclusionDebug(Vector3 source, Vector3 listener, AudioOcclusionQueryOptions options)
    {
        var space = GetViewport()?.FindWorld3D()?.DirectSpaceState;
        return space is null
            ? new AudioOcclusionDebugSample(AudioOcclusionResult.Clear(), [])
            : AudioOcclusionQuery.SampleDebug(space, source, listener, options);
    }

    public bool IsPortalOpen(AudioPortalDescriptor portal)
    {
        // A portal without a door is always open.
        if (string.IsNullOrWhiteSpace(portal.DoorObjectId))
            return true;

        // Replicated door state wins. On the server, when none is stored, the state is built from
        // the server object. A door found neither way counts as closed.
        if (Match.WorldObjects.TryGetState<DoorStatePacket>(portal.DoorObjectId, out var state))
            return state.IsOpen;

        if (Services.Transport.IsServer &&
            Match.WorldObjects.TryGetServerObject(portal.DoorObjectId, out var obj) &&
            obj.BuildStatePacket() is DoorStatePacket serverState)
        {
            return serverState.IsOpen;
        }

        return false;
    }

    void RebuildGraph(Node sceneRoot)
    {
        var space = GetViewport()?.FindWorld3D()?.DirectSpaceState;
        // The space may be null here and is passed through to the bake as is.
        _graph = AudioAcousticGraph.BuildFromScene(sceneRoot, space);
        Log.Info("Audio", $"Baked {_graph.PortalCount} audio portals, {_graph.JunctionCount} audio junctions, and {_graph.ZoneCount} audio zones from scene '{sceneRoot.Name}'");
    }

    /// <summary>Number of authored local room-to-room portals in the active round graph.</summary>
    public int PortalCount => _graph.PortalCount;

    /// <summary>Number of authored corridor/hub junctions in the active round graph.</summary>
    public int JunctionCount => _graph.JunctionCount;

    /// <summary>Number of audio zones in the active round graph.</summary>
    public int ZoneCount => _graph.ZoneCount;

    /// <summary>True when the graph contains routeable authored audio topology.</summary>
    public bool HasRoutes => _graph.HasRoutes;

}
