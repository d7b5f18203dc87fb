/*
 * Declares what client-side interactables ask of the match: chore state and its change events,
 * roster and map-selection change events, free inventory space, and gating for the meeting bell,
 * lobby wardrobe, ready button and map slots. A provider interface hands out that runtime, and a
 * tap source builds the packet sent when an interactable is tapped.
 */
using System;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Game.World.Interactions;

public interface IClientInteractionRuntime
{
    event Action<string> ChoreStateChanged;
    event Action PlayerRosterChanged;
    event Action MapSelectionChanged;
    bool HasFreeInventorySlot(int peerId);
    bool CanLocalPeerProgressChore(string choreId);
    /// <summary>
    /// Constrained to reference types implementing IChoreStatePacket, so the caller names the
    /// concrete packet type it expects.
    /// </summary>
    bool TryGetChoreState<T>(string choreId, out T state) where T : class, IChoreStatePacket;
    bool CanCallMeetingBell(bool isAlive);
    bool CanUseLobbyWardrobe(bool isAlive);
    /// <summary>
    /// Takes the context by readonly reference and may return null.
    /// </summary>
    InteractionDescriptor? DescribeReadyButton(in InteractionContext ctx, string displayName);
    string GetReadyButtonLabel();
    InteractionDescriptor? DescribeMapSlot(in InteractionContext ctx, string mapDisplayName);
    bool IsMapSelected(string mapId);
}

public interface IClientInteractionRuntimeProvider
{
    IClientInteractionRuntime ClientInteractionRuntime { get; }
}

public interface IClientTapInteractionPacketSource : IClientInteractable
{
    IPacket BuildClientTapInteractionPacket(PlayerActionTransform movement, string actionId);
}
