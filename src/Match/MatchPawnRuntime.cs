/*
 * Gives a pawn one object that answers every runtime question by reading through the match at the
 * moment of the call. Every capability property returns the same instance cast to a narrower
 * interface, so a pawn holding any view is talking to this adapter. Nothing is cached: each member
 * dereferences the current match system, so it follows whatever instance the match property holds
 * then. Event add and remove accessors forward to the owning system's event.
 */
using System;
using ButlersMansion.Game.Pawn;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Scenes;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Network.Transport;
using Godot;

namespace ButlersMansion.Match;

/// <summary>
/// The Match-backed <see cref="IPawnRuntime"/>: exposes the match's ticks, world, roster,
/// inventory, murder rules, transforms, footsteps, voice and wardrobe to a pawn as
/// capability views, each of which is this adapter forwarding to the owning match system.
/// </summary>
internal sealed class MatchPawnRuntime : IPawnRuntime, IPawnNetworkTicks, IPawnWorldRuntime, IPawnPlayerRoster, IPawnInventoryRuntime, IPawnMurderRules, IPawnTransformRuntime, IPawnFootstepRuntime, IPawnVoiceRuntime, IPawnWardrobeRuntime
{
    /// <summary>
    /// Every member goes through this reference on each call rather than keeping references to the
    /// individual systems.
    /// </summary>
    private readonly global::ButlersMansion.Match.Match _match;

    public MatchPawnRuntime(global::ButlersMansion.Match.Match match)
    {
        _match = match;
    }

    /// <summary>
    /// Client runtime and transport come from the match's services, not from an installed system
    /// node.
    /// </summary>
    public IMatchClientRuntime ClientRuntime => _match.Services.ClientRuntime;

    public INetTransport Transport => _match.Services.Transport;

    /// <summary>
    /// All nine views return this, so a handler subscribed through one view and removed through
    /// another still reaches the same accessor.
    /// </summary>
    public IPawnNetworkTicks NetworkTicks => this;

    public IPawnWorldRuntime World => this;

    public IPawnPlayerRoster Players => this;

    public IPawnInventoryRuntime Inventory => this;

    public IPawnMurderRules MurderRules => this;

    public IPawnTransformRuntime Transforms => this;

    public IPawnFootstepRuntime Footsteps => this;

    public IPawnVoiceRuntime Voice => this;

    public IPawnWardrobeRuntime Wardrobe => this;

    /// <summary>
    /// True when the scene director blocks input or the phase is RoleReveal. For example, during
    /// RoleReveal with an unblocked scene, input is still blocked.
    /// </summary>
    public bool IsInputBlocked => _match.SceneDirector.IsInputBlocked || _match.PhaseMachine.Current.Id == MatchPhase.RoleReveal;

    public MatchPhase CurrentPhase => _match.PhaseMachine.Current.Id;

    public MatchSceneId CurrentSceneId => _match.SceneDirector.CurrentSceneId;

    // Subscriptions forward to the owning match systems; removal is skipped once the
    // owning node has been freed.
    event System.Action IPawnNetworkTicks.Tick { add => _match.Services.NetworkTick.Tick += value; remove { if (IsValid(_match.Services.NetworkTick)) _match.Services.NetworkTick.Tick -= value; } }

    /// <summary>
    /// Explicit interface events, so they are reachable only through the IPawnWorldRuntime view,
    /// not on the class itself.
    /// </summary>
    event System.Action<string, ButlersMansion.Game.World.Interactions.HoldCancelReason> IPawnWorldRuntime.InteractionCancelled { add => _match.WorldObjects.InteractionCancelled += value; remove { if (IsValid(_match.WorldObjects)) _match.WorldObjects.InteractionCancelled -= value; } }

    event System.Action<InteractRejectedPacket> IPawnWorldRuntime.InteractionRejected { add => _match.WorldObjects.InteractionRejected += value; remove { if (IsValid(_match.WorldObjects)) _match.WorldObjects.InteractionRejected -= value; } }

    /// <summary>
    /// Adding forwards directly; only removal checks that the inventory node is still a valid Godot
    /// instance.
    /// </summary>
    event System.Action IPawnInventoryRuntime.Changed { add => _match.Inventory.Changed += value; remove { if (IsValid(_match.Inventory)) _match.Inventory.Changed -= value; } }

    event System.Action<ButlersMansion.Match.Items.InventoryPickupEvent> IPawnInventoryRuntime.WorldItemPickedUp { add => _match.Inventory.WorldItemPickedUp += value; remove { if (IsValid(_match.Inventory)) _match.Inventory.WorldItemPickedUp -= value; } }

    /// <summary>
    /// Fixed reach in world units for the pawn's interaction ray, the client's ray length of the
    /// world objects.
    /// </summary>
    public float InteractionRayLength => ButlersMansion.Match.World.WorldObjects.InteractionRayLength;

    public float WhisperMaxRelayDistance => _match.Voice.WhisperMaxRelayDistance;

    /// <summary>
    /// Returns the delegate the voice system holds at the moment of the read.
    /// </summary>
    public System.Action<ButlersMansion.Game.Voice.VoiceDropReason> DropSink => _match.Voice.DropSink;

    event System.Action<PlayerTransformCorrectionPacket> IPawnTransformRuntime.ClientCorrectionReceived { add => _match.Transforms.ClientCorrectionReceived += value; remove { if (IsValid(_match.Transforms)) _match.Transforms.ClientCorrectionReceived -= value; } }

    event System.Action<FootstepEventPacket> IPawnFootstepRuntime.FootstepReceived { add => _match.Footsteps.FootstepReceived += value; remove { if (IsValid(_match.Footsteps)) _match.Footsteps.FootstepReceived -= value; } }

    public bool TryGetPlayer(int peerId, out PawnPlayerInfo player)
    {
        // Find yields null for a peer the roster does not know, which becomes a false return.
        var matchPlayer = _match.Players.Find(peerId);
        if (matchPlayer is null)
        {
            // The out value is left default on a miss, so callers must check the return before
            // using it.
            player = default;
            return false;
        }

        // The info is built from the player's id, name and alive flag as read at this call.
        player = new PawnPlayerInfo(matchPlayer.PeerId, matchPlayer.DisplayName, matchPlayer.IsAlive);
        return true;
    }

    public string[] GetEquippedCapabilities(int peerId) => _match.Inventory.GetEquippedCapabilities(peerId);

    public InventoryItemEntry GetEquippedItem(int peerId) => _match.Inventory.GetEquippedItem(peerId);

    public bool TryGetDefinition(string definitionId, out global::ButlersMansion.Game.Items.ItemDefinition definition) => _match.Inventory.TryGetDefinition(definitionId, out definition);

    /// <summary>
    /// Evaluates kill ambience for the local player; the overload below takes an explicit peer.
    /// </summary>
    public global::ButlersMansion.Match.Rules.Policy.KillBlockReason EvaluateLocalKillAmbient() => _match.Rules.EvaluateLocalKillAmbient();

    public global::ButlersMansion.Match.Rules.Policy.KillBlockReason EvaluateKillAmbientFor(int peerId) => _match.Rules.EvaluateKillAmbientFor(peerId);

    /// <summary>
    /// Render time is passed through unchanged; the interpolation itself is done by the transform
    /// replication system.
    /// </summary>
    public bool TryGetInterpolated(int peerId, ulong renderTimeMs, out Vector3 position, out float yaw, out float pitch, out bool isCrouching, out PawnMovementMode movementMode, out bool isMovingOnFloor, out Vector2 locomotionBlend) => _match.Transforms.TryGetInterpolated(peerId, renderTimeMs, out position, out yaw, out pitch, out isCrouching, out movementMode, out isMovingOnFloor, out locomotionBlend);

    public global::ButlersMansion.Game.Voice.Playback.RemoteVoiceStream TryGetStream(int senderPeerId) => _match.Voice.TryGetStream(senderPeerId);

    /// <summary>
    /// Each call takes the next sequence number from the voice system, so calling it without
    /// sending a packet consumes a number.
    /// </summary>
    public uint AllocateLocalOutgoingSequence() => _match.Voice.AllocateLocalOutgoingSequence();

    /// <summary>
    /// With no arguments, the defaults report full level (1) and normal speech mode.
    /// </summary>
    public void MarkLocalSpeaking(float level01 = 1f, ButlersMansion.Game.Voice.VoiceSpeechMode speechMode = ButlersMansion.Game.Voice.VoiceSpeechMode.Normal) => _match.Voice.MarkLocalSpeaking(level01, speechMode);

    public string GetGarmentId(int peerId, string slot) => _match.Wardrobe.GetGarmentId(peerId, slot);

    public bool TryGetClientOccupiedObjectId(int peerId, out string objectId) => _match.WorldObjects.TryGetClientOccupiedObjectId(peerId, out objectId);

    public bool TryGetClientInteractable(string objectId, out ButlersMansion.Game.World.Interactions.IClientInteractable interactable) => _match.WorldObjects.TryGetClientInteractable(objectId, out interactable);

    public bool TryGetClientOccupancySpot(string objectId, out ButlersMansion.Game.World.Occupancy.IClientPlayerOccupancySpot spot) => _match.WorldObjects.TryGetClientOccupancySpot(objectId, out spot);

    /// <summary>
    /// The null check comes first, so a system property that was never assigned counts as invalid
    /// instead of being passed to IsInstanceValid.
    /// </summary>
    private static bool IsValid(GodotObject obj) => obj is not null && GodotObject.IsInstanceValid(obj);
}
