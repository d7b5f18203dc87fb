/*
 * Splits what a player pawn reads from the match into narrow interfaces: world interaction
 * lookups, the player roster, inventory, kill rules, interpolated transforms, voice and wardrobe.
 * Each one exposes only events, queries or small actions keyed by peer id or object id, so a pawn
 * component can depend on one slice without the rest. Lookups follow the Try pattern, with a bool
 * result and the found value in an out parameter.
 */
using ButlersMansion.Match.Rules.Policy;
using ButlersMansion.Match.Items;
using ButlersMansion.Game.Items;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Game.Voice;
using ButlersMansion.Game.World.Occupancy;
using ButlersMansion.Game.Voice.Playback;
using Godot;

namespace ButlersMansion.Game.Pawn;

public interface IPawnWorldRuntime
{
    event Action<InteractRejectedPacket> InteractionRejected;
    event Action<string, HoldCancelReason> InteractionCancelled;
    float InteractionRayLength { get; }
    bool TryGetClientInteractable(string objectId, out IClientInteractable interactable);
    bool TryGetClientOccupancySpot(string objectId, out IClientPlayerOccupancySpot spot);
    bool TryGetClientOccupiedObjectId(int peerId, out string objectId);
}

public interface IPawnPlayerRoster
{
    bool TryGetPlayer(int peerId, out PawnPlayerInfo player);
}

public interface IPawnInventoryRuntime
{
    event Action Changed;
    event Action<InventoryPickupEvent> WorldItemPickedUp;
    bool TryGetDefinition(string definitionId, out ItemDefinition definition);
    InventoryItemEntry GetEquippedItem(int peerId);
    string[] GetEquippedCapabilities(int peerId);
}

public interface IPawnMurderRules
{
    KillBlockReason EvaluateLocalKillAmbient();
    KillBlockReason EvaluateKillAmbientFor(int peerId);
}

public interface IPawnTransformRuntime
{
    event Action<PlayerTransformCorrectionPacket> ClientCorrectionReceived;
    /// <summary>
    /// Returns every pose field for one peer at a render time in milliseconds as out parameters,
    /// and the bool reports whether a pose was produced.
    /// </summary>
    bool TryGetInterpolated(int peerId, ulong renderTimeMs, out Vector3 position, out float yaw, out float pitch, out bool isCrouching, out PawnMovementMode movementMode, out bool isMovingOnFloor, out Vector2 locomotionBlend);
}

public interface IPawnVoiceRuntime
{
    float WhisperMaxRelayDistance { get; }
    Action<VoiceDropReason> DropSink { get; }
    uint AllocateLocalOutgoingSequence();
    /// <summary>
    /// Both parameters have defaults, so a bare call marks normal speech at level 1.
    /// </summary>
    void MarkLocalSpeaking(float level01 = 1f, VoiceSpeechMode speechMode = VoiceSpeechMode.Normal);
    /// <summary>
    /// Named Try, but it returns the stream directly instead of through an out parameter.
    /// </summary>
    RemoteVoiceStream TryGetStream(int senderPeerId);
}

public interface IPawnWardrobeRuntime
{
    string GetGarmentId(int peerId, string slot);
}
