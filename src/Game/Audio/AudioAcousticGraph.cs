/*
 * Builds a route graph for sound from portal, junction and zone descriptors, then searches it for
 * the cheapest path from a source to a listener. Build cleans the descriptors and makes two anchor
 * nodes for each portal, joined by crossing edges, plus one node for each junction. It then adds
 * an air link between every pair of nodes that are within reach, share a zone and pass the
 * line-of-sight callback. TryFindRoute runs a Dijkstra search over node states, scoring each path
 * as metres plus decibel loss converted to metres. BuildRoute walks the winning chain, adds
 * obstruction and loss, and returns the route with a 16-bit fingerprint.
 */
namespace ButlersMansion.Game.Audio;

using ButlersMansion.Core;
using Godot;
using ButlersMansion.Game.Physics;

/// <summary>
/// Lightweight route graph from portal centerlines with junction auto-linking.
/// </summary>
public sealed class AudioAcousticGraph
{
    /// <summary>
    /// Metres of search cost charged for each decibel of portal loss. With 6 dB, a crossing costs
    /// its anchor gap plus 9 m, so a quieter detour up to 9 m longer wins.
    /// </summary>
    private const float PortalDbCostMeters = 1.5f;
    /// <summary>
    /// Metres of search cost charged for each decibel of junction loss when a path enters a
    /// junction node.
    /// </summary>
    private const float JunctionDbCostMeters = 1.5f;
    /// <summary>
    /// Indexed by node: a portal at index p owns nodes 2p (front) and 2p+1 (back), and junction j
    /// owns node 2*PortalCount+j.
    /// </summary>
    private readonly GraphNode[] _nodes;
    /// <summary>
    /// Adjacency arrays indexed by the source node of each edge; every crossing and air link is
    /// stored once in each direction.
    /// </summary>
    private readonly GraphEdge[][] _edges;
    private readonly AudioPortalDescriptor[] _portals;
    private readonly AudioJunctionDescriptor[] _junctions;
    private readonly AudioZoneDescriptor[] _zones;

    /// <summary>
    /// Search scratch state is kept on the instance and cleared at the start of each TryFindRoute
    /// call. The tuple priority compares cost first and then the state index, so equal costs
    /// dequeue in a fixed order.
    /// </summary>
    private readonly PriorityQueue<int, (float Priority, int Index)> _frontier = new();
    /// <summary>
    /// The search scratch maps are keyed by state index (node * 2 + feature bit), not by node
    /// index. Costs include dB penalties, while distances are physical metres used for the
    /// maxRouteDistance cap.
    /// </summary>
    private readonly Dictionary<int, float> _costs = [];
    private readonly Dictionary<int, float> _distances = [];
    private readonly Dictionary<int, int> _previous = [];
    private readonly Dictionary<int, GraphEdge> _previousEdge = [];
    /// <summary>
    /// Lazy deletion: a state may be queued several times as cheaper costs are found, and only its
    /// first dequeue is expanded.
    /// </summary>
    private readonly HashSet<int> _visited = [];

    private AudioAcousticGraph(
        GraphNode[] nodes,
        GraphEdge[][] edges,
        AudioPortalDescriptor[] portals,
        AudioJunctionDescriptor[] junctions,
        AudioZoneDescriptor[] zones)
    {
        _nodes = nodes;
        _edges = edges;
        _portals = portals;
        _junctions = junctions;
        _zones = zones;
    }

    public int PortalCount => _portals.Length;

    public int JunctionCount => _junctions.Length;

    public int ZoneCount => _zones.Length;

    public bool HasPortals => _portals.Length != 0;

    /// <summary>
    /// False for graphs built with no portals and no junctions; TryFindRoute then returns false
    /// right away.
    /// </summary>
    public bool HasRoutes => _nodes.Length != 0;

    public IReadOnlyList<AudioPortalDescriptor> Portals => _portals;

    public IReadOnlyList<AudioJunctionDescriptor> Junctions => _junctions;

    public IReadOnlyList<AudioZoneDescriptor> Zones => _zones;

    /// <summary>
    /// Graph with no nodes, edges or descriptors.
    /// </summary>
    public static AudioAcousticGraph Empty { get; } = new(
        [],
        [],
        [],
        [],
        []);

    /// <summary>
    /// Collects every AudioPortal, AudioJunction and AudioZone under sceneRoot in tree-walk order,
    /// which fixes their portal and junction indexes. If space is null the line-of-sight lambda
    /// returns false, so no air links are made and only portal crossing edges remain.
    /// </summary>
    public static AudioAcousticGraph BuildFromScene(Node sceneRoot, PhysicsDirectSpaceState3D space)
    {
        ArgumentNullException.ThrowIfNull(sceneRoot);

        List<AudioPortalDescriptor> portals = [];
        List<AudioJunctionDescriptor> junctions = [];
        List<AudioZoneDescriptor> zones = [];

        foreach (Node node in sceneRoot.WalkTree())
        {
            if (node is AudioPortal portal)
            {
                portals.Add(portal.ToDescriptor());
            }
            else if (node is AudioJunction junction)
            {
                junctions.Add(junction.ToDescriptor());
            }
            else if (node is AudioZone zone)
            {
                zones.Add(zone.ToDescriptor());
            }
        }

        return Build(
            portals,
            junctions,
            zones,
            (from, to) => space is not null &&
                          HasClearAudioLine(space, from, to));
    }

    /// <summary>
    /// Convenience overloads that pass empty junction and zone lists down to the full Build.
    /// </summary>
    public static AudioAcousticGraph Build(
        IReadOnlyList<AudioPortalDescriptor> portals,
        Func<Vector3, Vector3, bool> hasLineOfSight)
    {
        return Build(portals, Array.Empty<AudioJunctionDescriptor>(), hasLineOfSight);
    }

    public static AudioAcousticGraph Build(
        IReadOnlyList<AudioPortalDescriptor> portals,
        IReadOnlyList<AudioJunctionDescriptor> junctions,
        Func<Vector3, Vector3, bool> hasLineOfSight)
    {
        return Build(
            portals,
            junctions,
            Array.Empty<AudioZoneDescriptor>(),
            hasLineOfSight);
    }

    /// <summary>
    /// The line-of-sight callback is injected to preserve unit testability.
    /// </summary>
    public static AudioAcousticGraph Build(
        IReadOnlyList<AudioPortalDescriptor> portals,
        IReadOnlyList<AudioJunctionDescriptor> junctions,
        IReadOnlyList<AudioZoneDescriptor> zones,
        Func<Vector3, Vector3, bool> hasLineOfSight)
    {
        // All four arguments are required even when the lists are empty.
        ArgumentNullException.ThrowIfNull(portals);
        ArgumentNullException.ThrowIfNull(junctions);
        ArgumentNullException.ThrowIfNull(zones);
        ArgumentNullException.ThrowIfNull(hasLineOfSight);

        AudioPortalDescriptor[] storedPortals = new AudioPortalDescriptor[portals.Count];
        AudioJunctionDescriptor[] storedJunctions = new AudioJunctionDescriptor[junctions.Count];
        AudioZoneDescriptor[] storedZones = new AudioZoneDescriptor[zones.Count];
        // Zones are cleaned but play no part in node building; the graph keeps them only for the
        // Zones list and the counts.
        for (int index = 0; index < zones.Count; index++)
        {
            storedZones[index] = SanitizeZone(zones[index]);
        }

        // With no portals and no junctions there is nothing to route through, so the graph keeps
        // only the cleaned zones and has no nodes.
        if (portals.Count == 0 && junctions.Count == 0)
        {
            return new AudioAcousticGraph(
                Array.Empty<GraphNode>(),
                Array.Empty<GraphEdge[]>(),
                storedPortals,
                storedJunctions,
                storedZones);
        }

        // Runtime nodes start with one node per portal side plus one node per
        // junction. Paired portal nodes are linked by the crossing edge.
        GraphNode[] nodes = new GraphNode[(portals.Count * 2) + junctions.Count];
        // One edge list per node, filled during building and then frozen into the _edges arrays.
        List<GraphEdge>[] edgeLists = new List<GraphEdge>[nodes.Length];
        for (int index = 0; index < edgeLists.Length; index++)
        {
            edgeLists[index] = new List<GraphEdge>();
        }

        for (int index = 0; index < portals.Count; index++)
        {
            // Cleaning runs before the node is made, so clamped link distances and trimmed zone
            // ids are what the air-link test below compares.
            AudioPortalDescriptor portal = SanitizePortal(portals[index]);
            storedPortals[index] = portal;

            int frontIndex = index * 2;
            int backIndex = frontIndex + 1;
            // The front anchor takes ZoneA and the back anchor takes ZoneB, so each side can only
            // air-link with nodes in its own zone or with nodes that have no zone.
            nodes[frontIndex] = GraphNode.Portal(
                frontIndex,
                index,
                AudioPortalSide.Front,
                portal.FrontAnchor,
                portal.MaxLinkDistance,
                portal.ZoneA,
                PortalDisplayName(portal));
            nodes[backIndex] = GraphNode.Portal(
                backIndex,
                index,
                AudioPortalSide.Back,
                portal.BackAnchor,
                portal.MaxLinkDistance,
                portal.ZoneB,
                PortalDisplayName(portal));

            // The crossing edge's length is the anchor gap, for example 0.2 m for anchors 0.2 m
            // apart. Runtime cost adds the open or closed profile loss, or rules the crossing out
            // while the portal is closed and blocked.
            AddEdge(
                edgeLists,
                new GraphEdge(
                    frontIndex,
                    backIndex,
                    AudioGraphEdgeType.PortalCrossing,
                    index,
                    portal.FrontAnchor.DistanceTo(portal.BackAnchor)));
            AddEdge(
                edgeLists,
                new GraphEdge(
                    backIndex,
                    frontIndex,
                    AudioGraphEdgeType.PortalCrossing,
                    index,
                    portal.FrontAnchor.DistanceTo(portal.BackAnchor)));
        }

        // Junction nodes come after all portal nodes. With 3 portals, junction 0 is node 6.
        int junctionNodeOffset = portals.Count * 2;
        for (int index = 0; index < junctions.Count; index++)
        {
            AudioJunctionDescriptor junction = SanitizeJunction(junctions[index]);
            storedJunctions[index] = junction;

            int nodeIndex = junctionNodeOffset + index;
            nodes[nodeIndex] = GraphNode.Junction(
                nodeIndex,
                index,
                junction.Position,
                junction.MaxLinkDistance,
                junction.ZoneId,
                JunctionDisplayName(junction));
        }

        // Tests every unordered node pair once, which is O(n²) line-of-sight calls at most, and
        // adds an air segment in both directions when the pair passes.
        for (int first = 0; first < nodes.Length; first++)
        {
            for (int second = first + 1; second < nodes.Length; second++)
            {
                // The two anchors of one portal are already joined by the crossing edge and must
                // not also get a free air link through the opening. The >= 0 guard keeps junction
                // pairs, whose PortalIndex is -1 on both sides, from being skipped.
                if (nodes[first].PortalIndex >= 0 &&
                    nodes[first].PortalIndex == nodes[second].PortalIndex)
                {
                    continue;
                }

                float distance = nodes[first].Position.DistanceTo(nodes[second].Position);
                // Both nodes must be in reach of each other, so the smaller link distance applies.
                // For example, 15 m and 8 m limits allow a link only up to 8 m.
                float maxLinkDistance = MathF.Min(
                    nodes[first].MaxLinkDistance,
                    nodes[second].MaxLinkDistance);
                // Checks run from cheapest to most expensive, so the line-of-sight callback (a
                // physics ray when built from the scene) runs only for pairs that are within range
                // and zone-compatible.
                if (distance > maxLinkDistance ||
                    !CanAirLink(nodes[first], nodes[second]) ||
                    !hasLineOfSight(nodes[first].Position, nodes[second].Position))
                {
                    continue;
                }

                AddEdge(
                    edgeLists,
                    new GraphEdge(
                        first,
                        second,
                        AudioGraphEdgeType.AirSegment,
                        -1,
                        distance));
                AddEdge(
                    edgeLists,
                    new GraphEdge(
                        second,
                        first,
                        AudioGraphEdgeType.AirSegment,
                        -1,
                        distance));
            }
        }

        // Frozen into arrays so the search loop can enumerate edges without List overhead.
        GraphEdge[][] edges = new GraphEdge[edgeLists.Length][];
        for (int index = 0; index < edgeLists.Length; index++)
        {
            edges[index] = edgeLists[index].ToArray();
        }

        return new AudioAcousticGraph(nodes, edges, storedPortals, storedJunctions, storedZones);
    }

    public bool TryFindRoute(
        Vector3 source,
        Vector3 listener,
        Func<Vector3, Vector3, bool> hasLineOfSight,
        Func<Vector3, Vector3, AudioOcclusionResult> sampleObstruction,
        Func<AudioPortalDescriptor, bool> isPortalOpen,
        out AudioAcousticRoute route,
        float maxRouteDistance = float.PositiveInfinity)
    {
        // Two-phase Dijkstra exposes the modeled acoustics: rays sample the physical
        // route, but portals/junctions supply the intentional loss before entering
        // closed or heavily connected sound spaces.
        route = default;

        // A graph with no nodes returns false before the callbacks are null-checked.
        if (_nodes.Length == 0)
        {
            return false;
        }

        ArgumentNullException.ThrowIfNull(hasLineOfSight);
        ArgumentNullException.ThrowIfNull(sampleObstruction);
        ArgumentNullException.ThrowIfNull(isPortalOpen);

        _frontier.Clear();
        _costs.Clear();
        _distances.Clear();
        _previous.Clear();
        _previousEdge.Clear();
        _visited.Clear();

        // Seeds the search with every node the source can reach directly: within the node's link
        // distance and the route cap, and with a clear line.
        for (int index = 0; index < _nodes.Length; index++)
        {
            GraphNode node = _nodes[index];
            float distance = source.DistanceTo(node.Position);
            if (distance > node.MaxLinkDistance ||
                distance > maxRouteDistance ||
                !hasLineOfSight(source, node.Position))
            {
                continue;
            }

            // Phase bit 0 is not a traversal direction. It records whether a physical
            // aperture or junction has already contributed loss on this partial route.
            int state = StateIndex(
                index,
                node.Kind == AudioGraphNodeKind.Junction);
            // Starting at a junction charges its entry loss at once, just as reaching it over an
            // air edge would.
            float cost = distance + NodeEnterCost(index);
            _costs[state] = cost;
            _distances[state] = distance;
            _previous[state] = -1;
            // Seed states have previous -1 and an Endpoint edge, which mark where BuildRoute stops
            // walking back.
            _previousEdge[state] = GraphEdge.Endpoint(index, distance);
            _frontier.Enqueue(state, (cost, state));
        }

        int bestState = -1;
        float bestCost = float.PositiveInfinity;
        while (_frontier.TryDequeue(out int state, out (float Priority, int Index) queuedCost))
        {
            // All edge costs are non-negative because cleaning clamps dB losses to zero or more,
            // and the listener leg only adds distance. Once the cheapest queued cost reaches the
            // best finish found, no later state can do better.
            if (queuedCost.Priority >= bestCost)
            {
                break;
            }

            if (!_visited.Add(state))
            {
                continue;
            }

            // Decodes the state: for example, state 7 is node 3 with the feature bit set.
            int nodeIndex = NodeIndex(state);
            bool hasUsedAcousticFeature = HasUsedAcousticFeature(state);
            GraphNode node = _nodes[nodeIndex];
            float currentCost = _costs[state];
            float currentDistance = _distances[state];

            // Only states that have already passed through a portal crossing or a junction may
            // finish. A direct source-to-anchor-to-listener path with no feature applied is never
            // taken as a route.
            if (hasUsedAcousticFeature)
            {
                // The listener must have its own line of sight. Otherwise a single
                // portal edge could pass through an unportaled wall segment.
                float listenerDistance = node.Position.DistanceTo(listener);
                if (listenerDistance <= node.MaxLinkDistance &&
                    currentDistance + listenerDistance <= maxRouteDistance &&
                    hasLineOfSight(node.Position, listener))
                {
                    // The listener leg adds plain metres with no dB penalty.
                    float candidateCost = currentCost + listenerDistance;
                    if (candidateCost < bestCost)
                    {
                        bestCost = candidateCost;
                        bestState = state;
                    }
                }
            }

            foreach (GraphEdge edge in _edges[nodeIndex])
            {
                // Infinite cost marks a closed portal in Blocked mode. That edge is skipped, so
                // routes cannot pass through it.
                float edgeCost = RuntimeEdgeCost(edge, isPortalOpen);
                if (!float.IsFinite(edgeCost))
                {
                    continue;
                }

                // The cap is checked on physical metres, not on cost, so dB penalties never push a
                // route past maxRouteDistance.
                float nextDistance = currentDistance + edge.Length;
                if (nextDistance > maxRouteDistance)
                {
                    continue;
                }

                // The feature bit is set for good once a path crosses a portal or enters a
                // junction. The same node can therefore hold two separate best costs, one for each
                // bit value.
                bool nextUsedFeature =
                    hasUsedAcousticFeature ||
                    edge.Type == AudioGraphEdgeType.PortalCrossing ||
                    _nodes[edge.To].Kind == AudioGraphNodeKind.Junction;
                int nextState = StateIndex(edge.To, nextUsedFeature);
                float nextCost = currentCost + edgeCost;

                // Standard relaxation: a state is only updated and re-queued when the new cost is
                // strictly lower.
                if (nextCost >= _costs.GetValueOrDefault(
                        nextState,
                        float.PositiveInfinity))
                {
                    continue;
                }

                _costs[nextState] = nextCost;
                _distances[nextState] = nextDistance;
                _previous[nextState] = state;
                _previousEdge[nextState] = edge;
                _frontier.Enqueue(nextState, (nextCost, nextState));
            }
        }

        if (bestState < 0)
        {
            return false;
        }

        // The reused _previous and _previousEdge maps are passed in, so the route is built from
        // this call's search before the next call clears them.
        route = BuildRoute(
            source,
            listener,
            bestState,
            _previous,
            _previousEdge,
            sampleObstruction,
            isPortalOpen);
        return true;
    }

    /// <summary>
    /// Reports node and link counts for debugging without searching. A portal counts as open when
    /// the callback says so or when its closed mode leaks sound through.
    /// </summary>
    public AudioPortalGraphDebug CreateDebugSnapshot(
        Vector3 source,
        Vector3 listener,
        Func<Vector3, Vector3, bool> hasLineOfSight,
        Func<AudioPortalDescriptor, bool> isPortalOpen)
    {
        if (_nodes.Length == 0)
        {
            return AudioPortalGraphDebug.Empty;
        }

        ArgumentNullException.ThrowIfNull(hasLineOfSight);
        ArgumentNullException.ThrowIfNull(isPortalOpen);

        Vector3[] nodePositions = new Vector3[_nodes.Length];
        for (int index = 0; index < _nodes.Length; index++)
        {
            nodePositions[index] = _nodes[index].Position;
        }

        // Two vertices for each portal (front anchor, then back anchor), ready to be drawn as line
        // segments.
        Vector3[] segmentVertices = new Vector3[_portals.Length * 2];
        int openPortalCount = 0;
        for (int index = 0; index < _portals.Length; index++)
        {
            AudioPortalDescriptor portal = _portals[index];
            segmentVertices[index * 2] = portal.FrontAnchor;
            segmentVertices[index * 2 + 1] = portal.BackAnchor;
            if (isPortalOpen(portal) ||
                portal.ClosedMode == AudioPortalClosedMode.LeakThrough)
            {
                openPortalCount++;
            }
        }

        int sourceLinks = 0;
        int clearSourceLinks = 0;
        int listenerLinks = 0;
        int clearListenerLinks = 0;
        // Nearest node names stay empty only when there are no nodes, which the early return above
        // already rules out.
        float nearestSourceDistance = float.PositiveInfinity;
        string nearestSourceName = string.Empty;
        float nearestListenerDistance = float.PositiveInfinity;
        string nearestListenerName = string.Empty;

        for (int index = 0; index < _nodes.Length; index++)
        {
            GraphNode node = _nodes[index];
            float sourceDistance = source.DistanceTo(node.Position);
            if (sourceDistance < nearestSourceDistance)
            {
                nearestSourceDistance = sourceDistance;
                nearestSourceName = node.DisplayName;
            }

            // A link is counted when it is in range, and counted as clear when the line-of-sight
            // callback also passes, matching the seeding test in TryFindRoute without its
            // maxRouteDistance cap.
            if (sourceDistance <= node.MaxLinkDistance)
            {
                sourceLinks++;
                if (hasLineOfSight(source, node.Position))
                {
                    clearSourceLinks++;
                }
            }

            float listenerDistance = listener.DistanceTo(node.Position);
            if (listenerDistance < nearestListenerDistance)
            {
                nearestListenerDistance = listenerDistance;
                nearestListenerName = node.DisplayName;
            }

            if (listenerDistance <= node.MaxLinkDistance)
            {
                listenerLinks++;
                if (hasLineOfSight(listener, node.Position))
                {
                    clearListenerLinks++;
                }
            }
        }

        return new AudioPortalGraphDebug(
            _portals.Length,
            _junctions.Length,
            _zones.Length,
            _nodes.Length,
            sourceLinks,
            clearSourceLinks,
            listenerLinks,
            clearListenerLinks,
            openPortalCount,
            nearestSourceDistance,
            nearestSourceName,
            nearestListenerDistance,
            nearestListenerName,
            nodePositions,
            segmentVertices);
    }

    /// <summary>
    /// Casts one physics ray against bodies on the voice-obstruction layer, ignoring areas. Any hit
    /// means the line is not clear.
    /// </summary>
    public static bool HasClearAudioLine(
        PhysicsDirectSpaceState3D space,
        Vector3 from,
        Vector3 to)
    {
        PhysicsRayQueryParameters3D query = new()
        {
            From = from,
            To = to,
            CollisionMask = PhysicsLayers.VoiceObstruction,
            CollideWithAreas = false,
            CollideWithBodies = true,
        };

        return space.IntersectRay(query).Count == 0;
    }

    /// <summary>
    /// Turns the winning end state back into a path and adds up its acoustics. Air legs are sampled
    /// with sampleObstruction, while portal crossings use the portal's open or closed profile
    /// instead of rays.
    /// </summary>
    private AudioAcousticRoute BuildRoute(
        Vector3 source,
        Vector3 listener,
        int endState,
        Dictionary<int, int> previous,
        Dictionary<int, GraphEdge> previousEdge,
        Func<Vector3, Vector3, AudioOcclusionResult> sampleObstruction,
        Func<AudioPortalDescriptor, bool> isPortalOpen)
    {
        List<int> orderedNodeIndices = [];
        List<GraphEdge> orderedEdges = [];
        // Walks the previous chain from the end state to the seed, whose previous is -1. Each
        // state's previousEdge is the edge that arrived at it, so after the reverse
        // orderedEdges[i] leads into orderedNodeIndices[i].
        for (int state = endState; state >= 0; state = previous[state])
        {
            orderedNodeIndices.Add(NodeIndex(state));
            orderedEdges.Add(previousEdge[state]);
        }

        orderedNodeIndices.Reverse();
        orderedEdges.Reverse();

        // Path points are the source, each route node and then the listener, so a route through
        // nodes N0 and N1 has four positions.
        List<Vector3> positions = [source];
        foreach (int nodeIndex in orderedNodeIndices)
        {
            positions.Add(_nodes[nodeIndex].Position);
        }
        positions.Add(listener);

        List<string> routeNodeIds = [];
        // A junction's profile is added at most once, even if the path visits it more than once.
        HashSet<int> appliedJunctionIndexes = [];
        float totalLength = 0f;
        float totalDb = 0f;
        int totalHits = 0;
        int totalRays = 0;
        int totalClearRays = 0;
        // A cutoff of 0 means no filter. The combined low-pass keeps the lowest non-zero cutoff
        // and the high-pass keeps the highest: samples of 0, 8000 and 5000 Hz low-pass give 5000.
        ushort lowPass = 0;
        ushort highPass = 0;

        void AddSample(AudioOcclusionResult sample)
        {
            // Negative dB and counts from a sample are clamped to zero so they cannot cancel
            // losses from other legs.
            totalDb += MathF.Max(0f, sample.DbAttenuation);
            totalHits += Math.Max(0, sample.HitCount);
            totalRays += Math.Max(0, sample.RayCount);
            totalClearRays += Math.Max(0, sample.ClearRayCount);
            AddFilter(sample.LowPassCutoffHz, sample.HighPassCutoffHz);
        }

        void AddFilter(ushort sampleLowPass, ushort sampleHighPass)
        {
            if (sampleLowPass > 0 &&
                (lowPass == 0 || sampleLowPass < lowPass))
            {
                lowPass = sampleLowPass;
            }

            if (sampleHighPass > highPass)
            {
                highPass = sampleHighPass;
            }
        }

        void AddJunctionProfile(int nodeIndex)
        {
            GraphNode node = _nodes[nodeIndex];
            // Portal anchors have JunctionIndex -1 and are skipped here; a junction already
            // applied once returns through the failed HashSet add.
            if (node.JunctionIndex < 0 || !appliedJunctionIndexes.Add(node.JunctionIndex))
            {
                return;
            }

            AudioJunctionDescriptor junction = _junctions[node.JunctionIndex];
            totalDb += MathF.Max(0f, junction.Profile.DbLoss);
            AddFilter(
                junction.Profile.LowPassCutoffHz,
                junction.Profile.HighPassCutoffHz);
            routeNodeIds.Add(JunctionDisplayName(junction));
        }

        // The first leg runs from the source to the first node. That node may be a junction
        // entered straight from the source, so its profile is applied here.
        AddSample(sampleObstruction(source, _nodes[orderedNodeIndices[0]].Position));
        AddJunctionProfile(orderedNodeIndices[0]);
        totalLength += source.DistanceTo(_nodes[orderedNodeIndices[0]].Position);
        for (int index = 1; index < orderedNodeIndices.Count; index++)
        {
            Vector3 from = _nodes[orderedNodeIndices[index - 1]].Position;
            Vector3 to = _nodes[orderedNodeIndices[index]].Position;
            // A crossing edge only ever joins the two anchors of one portal, so junction nodes are
            // always reached through the else branch and get their profile there.
            GraphEdge edge = orderedEdges[index];
            totalLength += from.DistanceTo(to);

            if (edge.Type == AudioGraphEdgeType.PortalCrossing)
            {
                AudioPortalDescriptor portal = _portals[edge.PortalIndex];
                AudioPortalAcousticProfile profile = ResolvePortalProfile(
                    portal,
                    isPortalOpen(portal));

                // Crossing loss comes from the portal's current open or closed profile, and the
                // portal's name is added to the route ids in path order.
                totalDb += profile.DbLoss;
                AddFilter(profile.LowPassCutoffHz, profile.HighPassCutoffHz);
                routeNodeIds.Add(PortalDisplayName(portal));
            }
            else
            {
                AddSample(sampleObstruction(from, to));
                AddJunctionProfile(orderedNodeIndices[index]);
            }
        }

        // The last leg runs from the final node to the listener and is sampled like any other air
        // leg.
        AddSample(sampleObstruction(
            _nodes[orderedNodeIndices[^1]].Position,
            listener));
        totalLength += _nodes[orderedNodeIndices[^1]].Position.DistanceTo(listener);

        AudioOcclusionResult occlusion = new(
            totalDb,
            lowPass,
            highPass,
            totalHits,
            totalRays,
            totalClearRays);
        return new AudioAcousticRoute(
            totalLength,
            occlusion,
            routeNodeIds.ToArray(),
            positions.ToArray(),
            ComputeFingerprint(orderedNodeIndices));
    }

    /// <summary>
    /// Hashes the node sequence with the 32-bit FNV-1a xor-then-multiply loop. Portal nodes set the
    /// top bit, with the portal index shifted left by 3 and the side in the low bits, so they never
    /// match a plain junction index.
    /// </summary>
    private ushort ComputeFingerprint(List<int> orderedNodeIndices)
    {
        uint hash = 2166136261;
        foreach (int nodeIndex in orderedNodeIndices)
        {
            GraphNode node = _nodes[nodeIndex];
            uint value = node.PortalIndex >= 0
                ? (uint)((node.PortalIndex << 3) | (int)node.Side | unchecked((int)0x80000000))
                : (uint)node.JunctionIndex;
            hash = unchecked((hash ^ value) * 16777619u);
        }

        // Folds the 32-bit hash into 16 bits by xoring the high half into the low half. Results
        // below MinGraphFingerprint are raised to it, so a fingerprint is never less than that
        // value.
        ushort result = (ushort)((hash ^ (hash >> 16)) & ushort.MaxValue);
        return result >= AudioAcousticRoute.MinGraphFingerprint
            ? result
            : AudioAcousticRoute.MinGraphFingerprint;
    }

    /// <summary>
    /// Search cost of one edge. Air edges cost their length plus the entry loss of a destination
    /// junction. Crossings cost their length plus profile dB times 1.5, or infinity when the portal
    /// is closed and Blocked.
    /// </summary>
    private float RuntimeEdgeCost(
        GraphEdge edge,
        Func<AudioPortalDescriptor, bool> isPortalOpen)
    {
        if (edge.Type != AudioGraphEdgeType.PortalCrossing)
        {
            return edge.Length + NodeEnterCost(edge.To);
        }

        AudioPortalDescriptor portal = _portals[edge.PortalIndex];
        bool isOpen = isPortalOpen(portal);
        if (!isOpen && portal.ClosedMode == AudioPortalClosedMode.Blocked)
        {
            return float.PositiveInfinity;
        }

        AudioPortalAcousticProfile profile = ResolvePortalProfile(portal, isOpen);
        return edge.Length + (profile.DbLoss * PortalDbCostMeters);
    }

    /// <summary>
    /// Example: entering a junction whose profile loses 4 dB adds 6 m of cost. Portal anchors add
    /// nothing.
    /// </summary>
    private float NodeEnterCost(int nodeIndex)
    {
        GraphNode node = _nodes[nodeIndex];
        return node.JunctionIndex >= 0
            ? _junctions[node.JunctionIndex].Profile.DbLoss * JunctionDbCostMeters
            : 0f;
    }

    private static AudioPortalAcousticProfile ResolvePortalProfile(
        AudioPortalDescriptor portal,
        bool isOpen)
    {
        return isOpen ? portal.OpenProfile : portal.ClosedProfile;
    }

    /// <summary>
    /// Falls back to the id when the display name is blank. After cleaning, neither is blank.
    /// </summary>
    private static string PortalDisplayName(AudioPortalDescriptor portal)
    {
        return !string.IsNullOrWhiteSpace(portal.DisplayName)
            ? portal.DisplayName
            : portal.Id;
    }

    private static string JunctionDisplayName(AudioJunctionDescriptor junction)
    {
        return !string.IsNullOrWhiteSpace(junction.DisplayName)
            ? junction.DisplayName
            : junction.Id;
    }

    /// <summary>
    /// Packs a node index and the feature flag into one key: node 5 with the flag set is state 11,
    /// and without it state 10.
    /// </summary>
    private static int StateIndex(int nodeIndex, bool hasUsedAcousticFeature)
    {
        return (nodeIndex * 2) + (hasUsedAcousticFeature ? 1 : 0);
    }

    private static int NodeIndex(int stateIndex)
    {
        return stateIndex / 2;
    }

    private static bool HasUsedAcousticFeature(int stateIndex)
    {
        return (stateIndex & 1) != 0;
    }

    private static void AddEdge(List<GraphEdge>[] adjacency, GraphEdge edge)
    {
        adjacency[edge.From].Add(edge);
    }

    /// <summary>
    /// Cleans a portal so the graph can rely on it. Blank ids and names get a default, zone and
    /// door ids are trimmed with null becoming empty, the link distance is at least 0.01 m or 15 m
    /// when not finite, and both profiles are cleaned.
    /// </summary>
    private static AudioPortalDescriptor SanitizePortal(AudioPortalDescriptor portal)
    {
        return portal with
        {
            Id = string.IsNullOrWhiteSpace(portal.Id) ? "AudioPortal" : portal.Id,
            DisplayName = string.IsNullOrWhiteSpace(portal.DisplayName)
                ? "AudioPortal"
                : portal.DisplayName,
            DoorObjectId = portal.DoorObjectId?.Trim() ?? string.Empty,
            ZoneA = portal.ZoneA?.Trim() ?? string.Empty,
            ZoneB = portal.ZoneB?.Trim() ?? string.Empty,
            MaxLinkDistance = float.IsFinite(portal.MaxLinkDistance)
                ? MathF.Max(0.01f, portal.MaxLinkDistance)
                : 15f,
            OpenProfile = SanitizeProfile(portal.OpenProfile),
            ClosedProfile = SanitizeProfile(portal.ClosedProfile),
        };
    }

    /// <summary>
    /// Non-finite or negative dB loss becomes 0, which keeps every search cost non-negative as the
    /// Dijkstra early exit requires.
    /// </summary>
    private static AudioPortalAcousticProfile SanitizeProfile(
        AudioPortalAcousticProfile profile)
    {
        return profile with
        {
            DbLoss = float.IsFinite(profile.DbLoss)
                ? MathF.Max(0f, profile.DbLoss)
                : 0f,
        };
    }

    /// <summary>
    /// Same idea for junctions: a non-finite position becomes the origin, and a non-finite link
    /// distance becomes 8 m.
    /// </summary>
    private static AudioJunctionDescriptor SanitizeJunction(AudioJunctionDescriptor junction)
    {
        return junction with
        {
            Id = string.IsNullOrWhiteSpace(junction.Id) ? "AudioJunction" : junction.Id,
            DisplayName = string.IsNullOrWhiteSpace(junction.DisplayName)
                ? "AudioJunction"
                : junction.DisplayName,
            ZoneId = junction.ZoneId?.Trim() ?? string.Empty,
            Position = IsFinite(junction.Position) ? junction.Position : Vector3.Zero,
            MaxLinkDistance = float.IsFinite(junction.MaxLinkDistance)
                ? MathF.Max(0.01f, junction.MaxLinkDistance)
                : 8f,
            Profile = SanitizeJunctionProfile(junction.Profile),
        };
    }

    private static AudioJunctionAcousticProfile SanitizeJunctionProfile(
        AudioJunctionAcousticProfile profile)
    {
        return profile with
        {
            DbLoss = float.IsFinite(profile.DbLoss)
                ? MathF.Max(0f, profile.DbLoss)
                : 0f,
        };
    }

    private static AudioZoneDescriptor SanitizeZone(AudioZoneDescriptor zone)
    {
        return zone with
        {
            Id = string.IsNullOrWhiteSpace(zone.Id) ? "AudioZone" : zone.Id,
            DisplayName = string.IsNullOrWhiteSpace(zone.DisplayName)
                ? "AudioZone"
                : zone.DisplayName,
            ZoneId = zone.ZoneId?.Trim() ?? string.Empty,
        };
    }

    private static bool IsFinite(Vector3 value)
    {
        return float.IsFinite(value.X) &&
               float.IsFinite(value.Y) &&
               float.IsFinite(value.Z);
    }

    /// <summary>
    /// A blank zone id on either node acts as a wildcard. Otherwise the trimmed ids must match
    /// exactly, case included.
    /// </summary>
    private static bool CanAirLink(GraphNode first, GraphNode second)
    {
        return string.IsNullOrWhiteSpace(first.ZoneId) ||
               string.IsNullOrWhiteSpace(second.ZoneId) ||
               string.Equals(first.ZoneId, second.ZoneId, StringComparison.Ordinal);
    }

    /// <summary>
    /// One graph vertex. Portal anchors carry a portal index and side with JunctionIndex -1, and
    /// junctions carry a junction index with PortalIndex -1 and side None.
    /// </summary>
    private readonly record struct GraphNode(
        int Index,
        AudioGraphNodeKind Kind,
        int PortalIndex,
        int JunctionIndex,
        AudioPortalSide Side,
        Vector3 Position,
        float MaxLinkDistance,
        string ZoneId,
        string DisplayName)
    {
        public static GraphNode Portal(
            int index,
            int portalIndex,
            AudioPortalSide side,
            Vector3 position,
            float maxLinkDistance,
            string zoneId,
            string displayName)
        {
            return new GraphNode(
                index,
                AudioGraphNodeKind.PortalAnchor,
                portalIndex,
                -1,
                side,
                position,
                maxLinkDistance,
                zoneId,
                displayName);
        }

        public static GraphNode Junction(
            int index,
            int junctionIndex,
            Vector3 position,
            float maxLinkDistance,
            string zoneId,
            string displayName)
        {
            return new GraphNode(
                index,
                AudioGraphNodeKind.Junction,
                -1,
                junctionIndex,
                AudioPortalSide.None,
                position,
                maxLinkDistance,
                zoneId,
                displayName);
        }
    }

    /// <summary>
    /// Directed edge between node indexes. PortalIndex is set only for crossing edges.
    /// </summary>
    private readonly record struct GraphEdge(
        int From,
        int To,
        AudioGraphEdgeType Type,
        int PortalIndex,
        float Length)
    {
        /// <summary>
        /// Pseudo-edge stored for seed states. Its From of -1 and its length of the source distance
        /// only fill the previousEdge slot, and BuildRoute never reads it for its acoustics.
        /// </summary>
        public static GraphEdge Endpoint(int to, float length)
        {
            return new GraphEdge(
                -1,
                to,
                AudioGraphEdgeType.Endpoint,
                -1,
                length);
        }
    }
}
