/*
 * Reads the live match and the local player's pawn and projects them into one
 * MatchHudStateSnapshot covering every HUD section. Build calls one builder per section. Most
 * builders gather match values and hand them to MatchHudProjection's formatters, while the voice,
 * interaction and wardrobe parts are worked out here. NeedsRealtimeRefresh tells the caller
 * whether the HUD has to be rebuilt continuously because timers, voice or the Esc menu are live.
 * The garment arrays are built once and shared by every snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ButlersMansion.Game.Pawn;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Game.World.Props.Wardrobe;
using ButlersMansion.Match;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Players;
using ButlersMansion.Match.Rules.State;
using ButlersMansion.Match.Wardrobe;
using Godot;

namespace ButlersMansion.UI.Match.State;

internal static class MatchHudDomainProjection
{
    /// <summary>
    /// The garment lists per slot, built once from the static catalog. The wardrobe view rebuilds
    /// its cards only when it is handed a different array, so every state reuses these.
    /// </summary>
    private static readonly Dictionary<string, WardrobeGarmentHudItem[]> WardrobeGarmentsBySlot =
        WardrobeSlots.All.ToDictionary(
            slot => slot,
            slot => WardrobeGarmentCatalog.ForSlot(slot)
                .Select(garment => new WardrobeGarmentHudItem(garment.Id, garment.DisplayName, garment.IconPath))
                .ToArray());

    /// <summary>
    /// Every section is built on every call, whatever the phase; each section's own state carries
    /// whether it is shown.
    /// </summary>
    public static MatchHudStateSnapshot Build(
        ButlersMansion.Match.Match match,
        int myPeerId,
        PlayerPawn? trackedPawn)
    {
        return new MatchHudStateSnapshot(
            BuildChrome(match, myPeerId),
            BuildPrepare(match, myPeerId),
            BuildRoleReveal(match, myPeerId),
            BuildAction(match, myPeerId, trackedPawn),
            BuildTasks(match),
            BuildResult(match),
            EscMenuHudProjection.Build(match, myPeerId, trackedPawn),
            BuildWardrobe(match, myPeerId));
    }

    /// <summary>
    /// The checks are tried in order and the first one that holds returns true. Voice is checked
    /// last because it queries the active speakers.
    /// </summary>
    public static bool NeedsRealtimeRefresh(
        ButlersMansion.Match.Match match,
        bool escMenuOpen,
        MatchHudChromeState currentChrome)
    {
        if (escMenuOpen)
        {
            return true;
        }

        if (match.PhaseMachine.Current is PreparePhase { CountdownActive: true })
        {
            return true;
        }

        if (match.Rules.MeetingState != MeetingState.None)
        {
            return true;
        }

        if (match.PhaseMachine.Current.Id == MatchPhase.Action)
        {
            return true;
        }

        // A voice line that is still visible forces one more rebuild after the speakers stop, so
        // the line can be hidden.
        if (currentChrome.Voice.IsVisible)
        {
            return true;
        }

        // With no open menu, countdown, meeting, Action phase or visible voice line, a refresh is
        // needed only if someone has started speaking.
        return match.Voice.GetActiveSpeakerPeerIds().Count > 0;
    }

    private static MatchHudChromeState BuildChrome(ButlersMansion.Match.Match match, int myPeerId)
    {
        MatchPhase phase = match.PhaseMachine.Current.Id;
        MatchPlayer? self = match.Players.Find(myPeerId);
        bool isLeader = match.Players.LeaderPeerId == myPeerId;

        return new MatchHudChromeState(
            PlayerDisplayName: self?.DisplayName ?? "Unknown",
            Phase: phase,
            ShowReset: isLeader && phase != MatchPhase.Unknown,
            Meeting: MatchHudProjection.BuildMeeting(
                match.Rules.MeetingState,
                match.Rules.StatusMessage,
                match.Rules.StateRemainingMs),
            Voice: BuildVoice(match, myPeerId));
    }

    private static VoiceHudState BuildVoice(ButlersMansion.Match.Match match, int myPeerId)
    {
        // Speakers with no roster entry, or with a blank name, are left out of the text but still
        // count toward the self check.
        IReadOnlyList<int> speakers = match.Voice.GetActiveSpeakerPeerIds();
        if (speakers.Count == 0)
        {
            return VoiceHudState.Hidden;
        }

        bool selfTransmitting = false;
        List<string> names = new(speakers.Count);
        for (int i = 0; i < speakers.Count; i++)
        {
            // The |= keeps the flag set once any entry matches the local peer.
            selfTransmitting |= speakers[i] == myPeerId;
            string? name = match.Players.Find(speakers[i])?.DisplayName;
            if (!string.IsNullOrWhiteSpace(name))
            {
                names.Add(name);
            }
        }

        // If no speaker has a usable name the line stays hidden, yet the transmit fields below are
        // still set on that hidden state when the local player is speaking.
        VoiceHudState state = names.Count == 0
            ? VoiceHudState.Hidden
            : new VoiceHudState(
                IsVisible: true,
                Text: "Speaking: " + string.Join(", ", names));

        // The local player counts as transmitting while listed among the speakers; the level and
        // mode are those of the frames it last sent.
        return selfTransmitting
            ? state with
            {
                IsTrackedTransmitting = true,
                TransmitLevel01 = match.Voice.LocalTransmitLevel01,
                TransmitMode = match.Voice.LocalTransmitMode,
            }
            : state;
    }

    private static PrepareHudState BuildPrepare(ButlersMansion.Match.Match match, int myPeerId)
    {
        // Outside the prepare phase the cast yields null, so the countdown reads inactive, 0
        // seconds, and not starting.
        PreparePhase? prepare = match.PhaseMachine.Current as PreparePhase;
        return MatchHudProjection.BuildPrepare(
            match.Players.Players,
            myPeerId,
            match.Mode.MinPlayers,
            match.Players.LeaderPeerId == myPeerId,
            prepare?.CountdownActive ?? false,
            prepare is null ? 0 : MatchHudProjection.ToCeilSeconds(prepare.CountdownRemainingMs),
            prepare?.IsStarting ?? false);
    }

    private static RoleRevealHudState BuildRoleReveal(ButlersMansion.Match.Match match, int myPeerId)
        => MatchHudProjection.BuildRoleReveal(
            match.Players.MyRole,
            match.Players.LeaderPeerId == myPeerId);

    private static ActionHudState BuildAction(ButlersMansion.Match.Match match, int myPeerId, PlayerPawn? trackedPawn)
    {
        // A local player missing from the roster counts as alive, the same as in the Esc menu.
        bool alive = match.Players.Find(myPeerId)?.IsAlive ?? true;
        return MatchHudProjection.BuildAction(
            match.Players.MyRole,
            alive,
            match.Rules.EvaluateLocalKillAmbient(),
            match.Rules.LocalKillCooldownRemainingMs,
            BuildInteraction(trackedPawn),
            deathStatusText: alive ? string.Empty : BuildDeathStatus(match, myPeerId));
    }

    /// <summary>
    /// Lists alive and dead players with the local player marked "(you)"; an empty side reads
    /// "none".
    /// </summary>
    private static string BuildDeathStatus(ButlersMansion.Match.Match match, int myPeerId)
    {
        string Label(MatchPlayer player) => player.PeerId == myPeerId
            ? $"{player.DisplayName} (you)"
            : player.DisplayName;

        string[] alive = match.Players.AlivePlayers.Select(Label).ToArray();
        string[] dead = match.Players.DeadPlayers.Select(Label).ToArray();
        return $"You are dead\nAlive: {FormatNames(alive)}\nDead: {FormatNames(dead)}";
    }

    private static string FormatNames(string[] names)
        => names.Length == 0 ? "none" : string.Join(", ", names);

    private static InteractionHudState BuildInteraction(PlayerPawn? trackedPawn)
    {
        // No pawn, a freed pawn, or a pawn without an interactor shows no prompt.
        if (trackedPawn is null ||
            !GodotObject.IsInstanceValid(trackedPawn) ||
            trackedPawn.Interactor is null)
        {
            return InteractionHudState.Empty;
        }

        InteractionController interactor = trackedPawn.Interactor;
        MurderController? murder = trackedPawn.Murder;
        string interactKey = interactor.InteractKey.ToString();

        // A focused kill target takes priority over any hover or hold prompt. The pattern needs a
        // positive peer id, so 0 or a negative id means there is no target.
        if (murder is { FocusedTargetPeerId: > 0 })
        {
            return new InteractionHudState(
                $"{murder.KillKey} - Kill {murder.FocusedTargetName}",
                ShowHoldProgress: false,
                HoldProgress01: 0f)
            {
                KeyText = murder.KillKey.ToString(),
                VerbText = "Kill",
                TargetName = murder.FocusedTargetName,
            };
        }

        // Only Hovering and Holding produce prompts. Any other state, or one lacking its menu or
        // descriptor, falls through to the empty prompt.
        switch (interactor.CurrentState)
        {
            case InteractionController.State.Hovering:
            {
                var menu = interactor.HoveredMenu;
                // A hovered menu with entries wins over a plain descriptor; a menu with no entries
                // is skipped.
                if (menu is { Entries.Count: > 0 })
                {
                    return new InteractionHudState(
                        $"{interactor.InteractKey} - {menu.Value.Title}",
                        ShowHoldProgress: false,
                        HoldProgress01: 0f)
                    {
                        KeyText = interactKey,
                        VerbText = menu.Value.Title,
                    };
                }

                var descriptor = interactor.HoveredDescriptor;
                if (descriptor is not null)
                {
                    // The full text comes from BuildInteractionPrompt, which adds "Hold" for hold
                    // interactions, while KeyText and VerbText carry the parts separately.
                    return new InteractionHudState(
                        MatchHudProjection.BuildInteractionPrompt(
                            interactor.InteractKey,
                            descriptor.Value),
                        ShowHoldProgress: false,
                        HoldProgress01: 0f)
                    {
                        KeyText = interactKey,
                        VerbText = descriptor.Value.Verb,
                        TargetName = descriptor.Value.TargetName ?? string.Empty,
                        IsHold = descriptor.Value.Kind == InteractionKind.Hold,
                    };
                }

                break;
            }

            case InteractionController.State.Holding:
            {
                var descriptor = interactor.HoldDescriptor;
                if (descriptor is not null)
                {
                    // While holding, the prompt shows the verb with the controller's hold progress
                    // and is always marked as a hold.
                    return new InteractionHudState(
                        $"{descriptor.Value.Verb}...",
                        ShowHoldProgress: true,
                        interactor.HoldProgress01)
                    {
                        KeyText = interactKey,
                        VerbText = descriptor.Value.Verb,
                        TargetName = descriptor.Value.TargetName ?? string.Empty,
                        IsHold = true,
                    };
                }

                break;
            }
        }

        return InteractionHudState.Empty;
    }

    private static TaskListHudState BuildTasks(ButlersMansion.Match.Match match)
    {
        var chores = match.Chores;
        // When TryGetState fails, the lookup returns null and BuildTasks falls back to the
        // completed set for that chore.
        return MatchHudProjection.BuildTasks(
            chores.MyAssignedChores,
            chores.MyCompletedChores,
            displayNameFor: chores.GetDisplayName,
            stateFor: choreId => chores.TryGetState<Network.Protocol.Packets.IChoreStatePacket>(
                choreId,
                out var state)
                ? state
                : null);
    }

    private static ResultHudState BuildResult(ButlersMansion.Match.Match match)
    {
        var rules = match.Rules;
        return MatchHudProjection.BuildResult(match.Players.MyRole, rules.Winner, rules.StatusMessage);
    }

    /// <summary>
    /// The wardrobe is open while the local player occupies a wardrobe in the scene; each slot
    /// then shows what the player wears and what it can change to.
    /// </summary>
    private static WardrobeHudState BuildWardrobe(ButlersMansion.Match.Match match, int myPeerId)
    {
        // All three checks must pass: the player occupies an object, that object has an occupancy
        // spot, and the spot is a wardrobe. Anything else closes the panel.
        if (!match.WorldObjects.TryGetClientOccupiedObjectId(myPeerId, out var objectId) ||
            !match.WorldObjects.TryGetClientOccupancySpot(objectId, out var spot) ||
            spot is not WardrobeObject)
        {
            return WardrobeHudState.Empty;
        }

        // Shirt and Pants get fixed labels, and any other slot shows its raw name. Available
        // points to the shared per-slot arrays, which WardrobeEquals relies on.
        WardrobeSlotHudItem[] slots = WardrobeSlots.All
            .Select(slot => new WardrobeSlotHudItem(
                Slot: slot,
                SlotDisplayName: slot switch
                {
                    WardrobeSlots.Shirt => "Shirt",
                    WardrobeSlots.Pants => "Pants",
                    _ => slot,
                },
                CurrentGarmentId: match.Wardrobe.GetGarmentId(myPeerId, slot),
                Available: WardrobeGarmentsBySlot[slot]))
            .ToArray();
        return new WardrobeHudState(IsActive: true, Slots: slots);
    }
}
