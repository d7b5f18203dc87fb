/*
 * Lets a player call a meeting from a placed bell during the action phase. A tap comes in through
 * OnTap, which runs ServerTryRing, reports the result to the tapping peer through the hub, and
 * logs a warning when it is rejected. ServerTryRing checks the gameplay action policy first, then
 * asks the hub to call the meeting at the bell's location. Only when the hub accepts does it fire
 * a "ring" event and report the meeting, audio and round-rule effects. The bell's fields are set
 * once in the constructor and it sends no state packet.
 */
using Godot;
using ButlersMansion.Core.Logging;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Match.Actions;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Rules;
using ButlersMansion.Match.World;
using ButlersMansion.Network.Protocol;

namespace ButlersMansion.Game.World.Interactables.MeetingBell;

/// <summary>
/// Server-side meeting call point. The server rule path decides whether a
/// specific player may call the meeting; the world interactable is only the
/// placed source of that request.
/// </summary>
public sealed class ServerMeetingBell : IServerWorldObject, IInteractableTap, IServerWorldObjectPhaseGate
{
    /// <summary>
    /// Action id stamped on every result this bell returns, whether blocked or successful.
    /// </summary>
    public static readonly GameplayActionId RingActionId =
        new("meeting_bell.ring");

    public string Id { get; }
    public Vector3 Position { get; }
    public string MeetingLocationName { get; }

    public ServerMeetingBell(string id, Vector3 position, string meetingLocationName)
    {
        Id = id;
        Position = position;
        MeetingLocationName = meetingLocationName;
    }

    public bool CanInteractInPhase(MatchPhase phase) => phase == MatchPhase.Action;

    public InteractionDescriptor? GetDescriptor(in InteractionContext ctx)
    {
        // Dead players get no descriptor, so they are offered no ring option.
        if (!ctx.IsAlive) return null;
        return InteractionDescriptor.Tap("Ring bell");
    }

    void IInteractableTap.OnTap(int peerId, WorldObjects hub) => OnTap(peerId, hub);

    public void OnTap(int peerId, IServerWorldRuntime hub)
    {
        GameplayActionResult result = ServerTryRing(peerId, hub);
        hub.ReportActionResult(peerId, result);
        if (!result.Succeeded)
            Log.Warn("World", $"Peer {peerId} ring bell '{Id}' rejected: {result.BlockReason}");
    }

    public GameplayActionResult ServerTryRing(int peerId, IServerWorldRuntime hub)
    {
        var options = new MeetingCallOptions(MeetingLocationName);
        var context = hub.BuildGameplayActionContext(peerId, Id);
        // The policy check runs before the hub call, so a denied request never reaches the meeting
        // rules and keeps the policy's own block reason.
        GameplayActionDecision decision = GameplayActionPolicy.CanUseActionPhase(context);
        if (!decision.Allowed)
            return GameplayActionResult.FromDecision(RingActionId, decision);

        // A hub refusal gives no reason of its own, so the result uses the generic RejectedByRules
        // reason.
        if (!hub.ServerCallMeetingBell(peerId, options))
            return GameplayActionResult.Blocked(
                RingActionId,
                GameplayActionBlockReason.RejectedByRules);

        hub.FireEvent(Id, "ring");
        Log.Info("World", $"Meeting bell '{Id}' rang by peer {peerId}");
        return GameplayActionResult.Success(
            RingActionId,
            GameplayActionEffects.Meeting |
            GameplayActionEffects.AudioCue |
            GameplayActionEffects.RoundRules);
    }

    /// <summary>
    /// The bell has no changing state to sync, so it builds no packet.
    /// </summary>
    public IPacket? BuildStatePacket() => null;
}
