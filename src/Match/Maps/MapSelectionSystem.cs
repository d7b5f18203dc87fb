/*
 * Keeps the match's selected map id in step between server and clients. On the server, map
 * requests from peers go to ServerTrySelect, which checks the sender is leader, the map is in the
 * catalog, the phase is Prepare, the lobby scene is settled and no countdown runs. Only then does
 * it store the id and broadcast a state packet. Clients take that packet, and snapshot reads,
 * through ApplyState, and Changed fires only when the stored id really changes.
 */
using ButlersMansion.Core.Logging;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Scenes;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Network.Transport;
using ButlersMansion.Sessions;
using MessagePack;
using MessagePack.Resolvers;
using System;

namespace ButlersMansion.Match.Maps;

public partial class MapSelectionSystem : MatchSystem, ISnapshotContributor
{
    private static readonly MessagePackSerializerOptions MsgPackOpts = StandardResolver.Options.WithSecurity(MessagePackSecurity.UntrustedData);

    public string SnapshotKey => "map_selection";

    public int SnapshotOrder => 4;

    /// <summary>
    /// Stays at this default until a successful selection, state packet or snapshot replaces it.
    /// </summary>
    public string SelectedMapId { get; private set; } = "dev_map_1";

    /// <summary>
    /// Расшифрованная запись активной карты только для чтения; пакеты и сцены остаются вне неё.
    /// </summary>
    public MapDefinition SelectedMap => MapCatalog.Resolve(SelectedMapId);

    public event Action? Changed;

    public override void _Ready()
    {
        // Handlers are registered by role: only the server accepts requests, and only clients
        // accept state packets.
        if (Services.Transport.IsServer)
        {
            Services.PacketRouter.OnServer<SelectMapRequestPacket>(this, HandleSelectRequest);
        }
        else
        {
            Services.PacketRouter.OnClient<MapSelectionStatePacket>(this, ApplyState);
        }
    }

    public override void _ExitTree()
    {
        // Drops every handler registered in _Ready with this object as owner.
        Services.PacketRouter.UnsubscribeOwner(this);
    }

    public byte[] WriteSnapshot()
    {
        // The snapshot reuses the state packet, so ReadSnapshot can route it through ApplyState.
        var state = new MapSelectionStatePacket { MapId = SelectedMapId };
        return MessagePackSerializer.Serialize(state, MsgPackOpts);
    }

    public void ReadSnapshot(byte[] data)
    {
        var state = MessagePackSerializer.Deserialize<MapSelectionStatePacket>(data, MsgPackOpts);
        ApplyState(state);
    }

    /// <summary>
    /// Авторитетно обрабатывает попытку выбора карты лидером в фазе готовности.
    /// </summary>
    public bool ServerTrySelect(int peerId, string mapId)
    {
        // A client calling this gets false and changes nothing locally.
        if (!Services.Transport.IsServer)
        {
            return false;
        }

        var leader = Match.Players.LeaderPeerId;
        if (leader != peerId)
        {
            Log.Warn("MapSelection", $"Peer {peerId} tried to select map '{mapId}' but is not the leader (leader={leader})");
            return false;
        }

        if (!MapCatalog.IsKnown(mapId))
        {
            Log.Warn("MapSelection", $"Leader {peerId} selected unknown map '{mapId}'");
            return false;
        }

        var phase = Match.PhaseMachine.Current.Id;
        if (phase != MatchPhase.Prepare)
        {
            Log.Warn("MapSelection", $"Leader {peerId} tried to change map outside Prepare phase");
            return false;
        }

        if (Match.SceneDirector.CurrentSceneId != MatchSceneId.Lobby
            || Match.SceneDirector.IsServerTransitionInProgress)
        {
            Log.Warn("MapSelection", $"Leader {peerId} tried to change map during scene transition");
            return false;
        }

        // Even in Prepare, a running ready countdown or a start in progress blocks the change.
        if (Match.PhaseMachine.Current is PreparePhase prepare && (prepare.CountdownActive || prepare.IsStarting))
        {
            Log.Warn("MapSelection", $"Leader {peerId} tried to change map during ready countdown");
            return false;
        }

        // Picking the current map counts as success but sends no broadcast and raises no Changed.
        if (SelectedMapId == mapId)
        {
            return true;
        }

        SelectedMapId = mapId;
        Log.Info("MapSelection", $"Leader {peerId} selected map '{mapId}'");
        // Clients pick up the new id when ApplyState handles this packet.
        Services.Transport.BroadcastPacket(new MapSelectionStatePacket { MapId = SelectedMapId });
        Changed?.Invoke();
        return true;
    }

    private void HandleSelectRequest(int peerId, SelectMapRequestPacket packet)
    {
        // The result is discarded, so a rejected request is only logged and the peer gets no
        // reply.
        ServerTrySelect(peerId, packet.MapId);
    }

    private void ApplyState(MapSelectionStatePacket packet)
    {
        // A null or empty id leaves the current selection as it is.
        if (string.IsNullOrEmpty(packet.MapId))
        {
            return;
        }

        if (SelectedMapId == packet.MapId)
        {
            return;
        }

        SelectedMapId = packet.MapId;
        Changed?.Invoke();
    }
}
