/*
 * Adapts a Match to the client interaction interface, so world interaction code can query chores,
 * inventory, players, map selection and phase state without holding the match. Event accessors
 * forward subscriptions to the match's chores, players and map-selection objects. Queries delegate
 * to those objects or to MeetingCallPolicy and WorldInteractionPolicy, and the ready-button and
 * map-slot methods build descriptors or labels from the current phase and scene, read at call
 * time.
 */
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Rules.Policy;
using ButlersMansion.Match.World;

namespace ButlersMansion.Match
{
    internal sealed class MatchClientInteractionRuntime : ButlersMansion.Game.World.Interactions.IClientInteractionRuntime
    {
        /// <summary>
        /// Every member reads through this reference when called, so nothing about phase, scene or
        /// players is cached here.
        /// </summary>
        private readonly Match _match;

        public MatchClientInteractionRuntime(Match match)
        {
            _match = match;
        }

        public event Action<string> ChoreStateChanged
        {
            add { _match.Chores.StateChanged += value; }
            // Removal first checks that the chores object is still a live Godot instance, so
            // unsubscribing after it has been freed is skipped; adding has no such check.
            remove { if (IsValid(_match.Chores)) { _match.Chores.StateChanged -= value; } }
        }

        public event Action PlayerRosterChanged
        {
            add { _match.Players.Changed += value; }
            remove { if (IsValid(_match.Players)) { _match.Players.Changed -= value; } }
        }

        public event Action MapSelectionChanged
        {
            add { _match.MapSelection.Changed += value; }
            remove { if (IsValid(_match.MapSelection)) { _match.MapSelection.Changed -= value; } }
        }

        public bool HasFreeInventorySlot(int peerId)
        {
            return _match.Inventory.HasFreeSlot(peerId);
        }

        public bool CanLocalPeerProgressChore(string choreId)
        {
            return _match.Chores.CanLocalPeerProgressChore(choreId);
        }

        /// <summary>
        /// The chores object decides how the state for choreId is found; T is limited to a class
        /// that implements IChoreStatePacket.
        /// </summary>
        public bool TryGetChoreState<T>(string choreId, out T state) where T : class, ButlersMansion.Network.Protocol.Packets.IChoreStatePacket
        {
            return _match.Chores.TryGetState<T>(choreId, out state);
        }

        /// <summary>
        /// The policy weighs whether the round has started, the current phase id, the meeting state
        /// and the caller's alive flag.
        /// </summary>
        public bool CanCallMeetingBell(bool isAlive)
        {
            return MeetingCallPolicy.CanCall(
                _match.Rules.RoundStarted, _match.PhaseMachine.Current.Id,
                _match.Rules.MeetingState, isAlive);
        }

        public bool CanUseLobbyWardrobe(bool isAlive)
        {
            return WorldInteractionPolicy.EvaluateLobbyWardrobe(
                _match.PhaseMachine.Current.Id,
                _match.SceneDirector.CurrentSceneId,
                isAlive).IsAllowed;
        }

        ButlersMansion.Game.World.Interactions.InteractionDescriptor? ButlersMansion.Game.World.Interactions.IClientInteractionRuntime.DescribeReadyButton(in ButlersMansion.Game.World.Interactions.InteractionContext ctx, string displayName)
            => DescribeReadyButton(in ctx, displayName);

        public ButlersMansion.Game.World.Interactions.InteractionDescriptor? DescribeReadyButton(in ButlersMansion.Game.World.Interactions.InteractionContext ctx, string displayName)
        {
            var availability = WorldInteractionPolicy.EvaluateLobbyReadyButton(
                _match.PhaseMachine.Current.Id,
                _match.SceneDirector.CurrentSceneId,
                ctx.IsAlive);
            // When the policy rejects this phase, scene or alive flag, no descriptor is returned.
            if (!availability.IsAllowed)
            {
                return null;
            }

            // Uses the interacting peer's ready flag: a peer that is found and ready gets "Cancel
            // ready"; an unknown peer or one not ready gets "Ready up".
            return ButlersMansion.Game.World.Interactions.InteractionDescriptor.Tap(
                _match.Players.Find(ctx.PeerId)?.IsReady == true ? "Cancel ready" : "Ready up",
                displayName);
        }

        public string GetReadyButtonLabel()
        {
            // In the prepare phase, starting takes priority over the countdown text.
            if (_match.PhaseMachine.Current is PreparePhase preparePhase)
            {
                if (preparePhase.IsStarting)
                {
                    return "LOADING";
                }

                if (preparePhase.CountdownActive)
                {
                    // Rounds up to whole seconds: 2300 ms gives 2.3 and then 3, so the label reads
                    // "STARTING\n3".
                    var remaining = Godot.Mathf.CeilToInt(preparePhase.CountdownRemainingMs / 1000f);
                    return $"STARTING\n{remaining}";
                }
            }

            // Reads the local peer rather than an interacting peer; if no local player is found,
            // the not-ready text is shown.
            var local = _match.Players.Find(_match.Services.Runtime.LocalPeerId);
            return local?.IsReady == true ? "READY\nPRESS E TO CANCEL" : "PRESS E\nTO READY";
        }

        ButlersMansion.Game.World.Interactions.InteractionDescriptor? ButlersMansion.Game.World.Interactions.IClientInteractionRuntime.DescribeMapSlot(in ButlersMansion.Game.World.Interactions.InteractionContext ctx, string mapDisplayName)
            => DescribeMapSlot(in ctx, mapDisplayName);

        /// <summary>
        /// Leader-only: presents the map slot as a tap that selects the
        /// active map. Keys on the Lobby gate but NOT on readiness — the
        /// leader may still be Ready and should be able to change the map.
        /// The affordance is hidden while a countdown is underway or the
        /// match is starting.
        /// </summary>
        public ButlersMansion.Game.World.Interactions.InteractionDescriptor? DescribeMapSlot(in ButlersMansion.Game.World.Interactions.InteractionContext ctx, string mapDisplayName)
        {
            var availability = WorldInteractionPolicy.EvaluateLobbyReadyButton(
                _match.PhaseMachine.Current.Id,
                _match.SceneDirector.CurrentSceneId,
                ctx.IsAlive);
            if (!availability.IsAllowed)
            {
                return null;
            }

            if (!_match.Players.IAmLeader)
            {
                return null;
            }

            if (_match.PhaseMachine.Current is PreparePhase slotPrepare
                && (slotPrepare.CountdownActive || slotPrepare.IsStarting))
            {
                return null;
            }

            return ButlersMansion.Game.World.Interactions.InteractionDescriptor.Tap("Select map", mapDisplayName);
        }

        public bool IsMapSelected(string mapId)
        {
            // A null or empty id is never reported as selected.
            return !string.IsNullOrEmpty(mapId) && _match.MapSelection.SelectedMapId == mapId;
        }

        /// <summary>
        /// A null reference and a freed Godot object both count as invalid.
        /// </summary>
        private static bool IsValid(Godot.GodotObject obj)
            => obj != null && Godot.GodotObject.IsInstanceValid(obj);
    }
}
