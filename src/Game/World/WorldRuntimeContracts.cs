/*
 * Splits world access into a client side and a server side. The client runtime exposes object
 * state by id, with events for state changes and for string-keyed object events. The server
 * runtime builds interaction and action contexts for a peer, looks up server objects, broadcasts
 * packets, fires events, and carries out actions such as pickup, drop, meeting bell, ready toggle,
 * map selection, occupancy release and forced pose. Provider interfaces hand out each runtime, and
 * a per-player override can supply a murder target.
 */
using System;
using System.Collections.Generic;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Game.World.Occupancy;
using ButlersMansion.Match.Actions;
using ButlersMansion.Match.Rules;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Game.World;

public interface IClientWorldRuntime
{
    event Action<string, IWorldObjectStatePacket> StateChanged;
    event Action<string, string> ObjectEventReceived;
    /// <summary>
    /// Typed lookup for callers that know the concrete state packet; TryGetClientState returns the
    /// untyped interface instead.
    /// </summary>
    bool TryGetState<T>(string objectId, out T state) where T : class, IWorldObjectStatePacket;
    bool TryGetClientState(string objectId, out IWorldObjectStatePacket state);
}

public interface IClientWorldRuntimeProvider
{
    IClientWorldRuntime ClientWorldRuntime { get; }
}

public interface IServerPlayerMurderTargetOverride
{
    bool TryGetMurderTarget(int peerId, out ServerMurderTarget target);
}

public interface IServerWorldRuntime
{
    InteractionContext BuildInteractionContext(int peerId);
    ServerGameplayActionContext BuildGameplayActionContext(int peerId, string targetId);
    bool TryGetServerObject(string id, out IServerWorldObject obj);
    void Broadcast(IPacket packet);
    void FireEvent(string objectId, string eventKey);
    void ReportActionResult(int peerId, GameplayActionResult result);
    GameplayActionResult ServerTryPickupWorldItemAction(int peerId, string worldObjectId);
    GameplayActionResult ServerDropEquippedItemAction(int peerId, string requiredCapability);
    bool ServerCallMeetingBell(int peerId, MeetingCallOptions options);
    bool ServerToggleReady(int peerId);
    bool ServerSelectMap(int peerId, string mapId);
    bool ServerReleaseOccupancyForPeer(int peerId, string exceptObjectId = null, bool teleportToExit = true);
    /// <summary>
    /// Chooses one pose from the candidate list, with the bool reporting whether one was chosen.
    /// </summary>
    bool ServerTryChooseUnblockedPawnPose(IReadOnlyList<PlayerWorldPose> candidates, out PlayerWorldPose pose);
    void ServerForceTransform(int peerId, PlayerWorldPose pose);
}

public static class WorldObjectGroups
{
    /// <summary>
    /// Group name string for interactable nodes.
    /// </summary>
    public const string Interactables = "interactables";
}
