/*
 * Holds the fixed table of packet descriptors, each pairing a packet class with its PacketId,
 * delivery flag, allowed direction and byte cap. When the type is first initialized, the table is
 * indexed twice, by id and by type. The Resolve, TryResolve and GetMaxBytes lookups read only
 * those indexes, so descriptors cannot be added at run time. Validate cross-checks the table
 * against the PacketId enum and against freshly constructed packet instances, and collects every
 * problem into a PacketDescriptorValidation instead of throwing. PacketInboundPolicy uses
 * TryResolve to map the first byte of received data to its descriptor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Network.Protocol;

/// <summary>
/// Every member reads only the readonly table and the two dictionaries built from it during type
/// initialization; nothing modifies them afterwards.
/// </summary>
public static class PacketDescriptorCatalog
{
    /// <summary>
    /// Byte cap shared by the two voice-frame descriptors, one for each direction. At 2048 it is
    /// 1/32 of the 65536 (1024 * 64) cap that most other entries use. Because it is a public const,
    /// other code can read the same limit.
    /// </summary>
    public const int VoiceFrameMaxPacketBytes = 2048;

    /// <summary>
    /// Each entry's id and flag must equal the Id and Flag that an instance of its class reports,
    /// or Validate lists a mismatch. The byte cap must lie between 1 and 65536; 1024 * 64 is
    /// exactly that upper bound. A PacketId value with no entry here appears in Validate's missing
    /// ids, and at run time it makes Resolve throw and TryResolve return false. Only All exposes
    /// the order of the entries.
    /// </summary>
    private static readonly PacketDescriptor[] Descriptors =
    [
        PacketDescriptor.Create<HandshakeRequestPacket>(
            PacketId.HandshakeRequest,
            PacketFlag.Reliable,
            PacketDirection.ClientToServer,
            1024 * 64),
        PacketDescriptor.Create<HandshakeAcceptedPacket>(
            PacketId.HandshakeAccepted,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<ConnectionRejectedPacket>(
            PacketId.ConnectionRejected,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<ToastNotificationPacket>(
            PacketId.ToastNotification,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            2048),

        PacketDescriptor.Create<MatchPlayersStatePacket>(
            PacketId.MatchPlayersState,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<SetReadyPacket>(
            PacketId.SetReady,
            PacketFlag.Reliable,
            PacketDirection.ClientToServer,
            1024 * 64),
        PacketDescriptor.Create<RoleGrantPacket>(
            PacketId.RoleGrant,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<SelectMapRequestPacket>(
            PacketId.SelectMapRequest,
            PacketFlag.Reliable,
            PacketDirection.ClientToServer,
            1024 * 64),
        PacketDescriptor.Create<MapSelectionStatePacket>(
            PacketId.MapSelectionState,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<AdvancePhaseRequestPacket>(
            PacketId.AdvancePhaseRequest,
            PacketFlag.Reliable,
            PacketDirection.ClientToServer,
            1024 * 64),
        PacketDescriptor.Create<MatchPhaseChangedPacket>(
            PacketId.MatchPhaseChanged,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<ResetToPrepareRequestPacket>(
            PacketId.ResetToPrepareRequest,
            PacketFlag.Reliable,
            PacketDirection.ClientToServer,
            1024 * 64),

        PacketDescriptor.Create<MatchSceneLoadRequestPacket>(
            PacketId.MatchSceneLoadRequest,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<MatchSceneLoadedPacket>(
            PacketId.MatchSceneLoaded,
            PacketFlag.Reliable,
            PacketDirection.ClientToServer,
            1024 * 64),
        PacketDescriptor.Create<MatchSceneLoadCompletePacket>(
            PacketId.MatchSceneLoadComplete,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<PlayerTransformPacket>(
            PacketId.PlayerTransform,
            PacketFlag.Unsequenced,
            PacketDirection.ClientToServer,
            1024 * 64),
        PacketDescriptor.Create<WorldTransformsPacket>(
            PacketId.WorldTransforms,
            PacketFlag.Unsequenced,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<PlayerTransformCorrectionPacket>(
            PacketId.PlayerTransformCorrection,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<InteractBeginPacket>(
            PacketId.InteractBegin,
            PacketFlag.Reliable,
            PacketDirection.ClientToServer,
            1024 * 64),
        PacketDescriptor.Create<DoorStatePacket>(
            PacketId.DoorState,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<LampStatePacket>(
            PacketId.LampState,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<WorldObjectEventPacket>(
            PacketId.WorldObjectEvent,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<InteractEndPacket>(
            PacketId.InteractEnd,
            PacketFlag.Reliable,
            PacketDirection.ClientToServer,
            1024 * 64),
        PacketDescriptor.Create<InteractCancelPacket>(
            PacketId.InteractCancel,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<BarrelStatePacket>(
            PacketId.BarrelState,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<InteractRejectedPacket>(
            PacketId.InteractRejected,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<LightSwitchKnobStatePacket>(
            PacketId.LightSwitchKnobState,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<OccupancySpotStatePacket>(
            PacketId.OccupancySpotState,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<WorldSnapshotPacket>(
            PacketId.WorldSnapshot,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<SnapshotChunkPacket>(
            PacketId.SnapshotChunk,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<FootstepRequestPacket>(
            PacketId.FootstepRequest,
            PacketFlag.Unsequenced,
            PacketDirection.ClientToServer,
            1024 * 64),
        PacketDescriptor.Create<FootstepEventPacket>(
            PacketId.FootstepEvent,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<RoundRulesStatePacket>(
            PacketId.RoundRulesState,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<KillRequestPacket>(
            PacketId.KillRequest,
            PacketFlag.Reliable,
            PacketDirection.ClientToServer,
            1024 * 64),
        PacketDescriptor.Create<GameplayActionResultPacket>(
            PacketId.GameplayActionResult,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<BellMeetingRequestPacket>(
            PacketId.BellMeetingRequest,
            PacketFlag.Reliable,
            PacketDirection.ClientToServer,
            1024 * 64),
        PacketDescriptor.Create<VoteCastPacket>(
            PacketId.VoteCast,
            PacketFlag.Reliable,
            PacketDirection.ClientToServer,
            1024 * 64),
        PacketDescriptor.Create<KillCooldownPacket>(
            PacketId.KillCooldown,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<BodyInspectionRequestPacket>(
            PacketId.BodyInspectionRequest,
            PacketFlag.Reliable,
            PacketDirection.ClientToServer,
            1024 * 64),
        PacketDescriptor.Create<BodyInspectionResultPacket>(
            PacketId.BodyInspectionResult,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<VoiceFrameRequestPacket>(
            PacketId.VoiceFrameRequest,
            PacketFlag.Unsequenced,
            PacketDirection.ClientToServer,
            VoiceFrameMaxPacketBytes),
        PacketDescriptor.Create<VoiceFramePacket>(
            PacketId.VoiceFrame,
            PacketFlag.Unsequenced,
            PacketDirection.ServerToClient,
            VoiceFrameMaxPacketBytes),

        PacketDescriptor.Create<ConsoleCommandRequestPacket>(
            PacketId.ConsoleCommandRequest,
            PacketFlag.Reliable,
            PacketDirection.ClientToServer,
            1024 * 64),
        PacketDescriptor.Create<ConsoleCommandResponsePacket>(
            PacketId.ConsoleCommandResponse,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<ServerConsoleMessagePacket>(
            PacketId.ServerConsoleMessage,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<ChatSendRequestPacket>(
            PacketId.ChatSendRequest,
            PacketFlag.Reliable,
            PacketDirection.ClientToServer,
            1024 * 64),
        PacketDescriptor.Create<ChatMessagePacket>(
            PacketId.ChatMessage,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<ChoreAssignmentPacket>(
            PacketId.ChoreAssignment,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<ChoreStatePacket>(
            PacketId.ChoreState,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<InventoryStatePacket>(
            PacketId.InventoryState,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<InventoryEquipRequestPacket>(
            PacketId.InventoryEquipRequest,
            PacketFlag.Reliable,
            PacketDirection.ClientToServer,
            1024 * 64),
        PacketDescriptor.Create<InventoryDropRequestPacket>(
            PacketId.InventoryDropRequest,
            PacketFlag.Reliable,
            PacketDirection.ClientToServer,
            1024 * 64),
        PacketDescriptor.Create<InventoryUseRequestPacket>(
            PacketId.InventoryUseRequest,
            PacketFlag.Reliable,
            PacketDirection.ClientToServer,
            1024 * 64),
        PacketDescriptor.Create<WardrobeStatePacket>(
            PacketId.WardrobeState,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64),
        PacketDescriptor.Create<WardrobeSelectGarmentRequestPacket>(
            PacketId.WardrobeSelectGarmentRequest,
            PacketFlag.Reliable,
            PacketDirection.ClientToServer,
            1024 * 64),
        PacketDescriptor.Create<WardrobeExitRequestPacket>(
            PacketId.WardrobeExitRequest,
            PacketFlag.Reliable,
            PacketDirection.ClientToServer,
            1024 * 64),
        PacketDescriptor.Create<GramophoneStatePacket>(
            PacketId.GramophoneState,
            PacketFlag.Reliable,
            PacketDirection.ServerToClient,
            1024 * 64)
    ];

    /// <summary>
    /// Static field initializers run in textual order, so ById and ByType must stay below
    /// Descriptors. If moved above it, BuildById would iterate a null array and type initialization
    /// would fail with a TypeInitializationException.
    /// </summary>
    private static readonly IReadOnlyDictionary<PacketId, PacketDescriptor> ById = BuildById();
    /// <summary>
    /// Keyed by the exact Type, so a class derived from a registered packet class does not match
    /// its base class's entry.
    /// </summary>
    private static readonly IReadOnlyDictionary<Type, PacketDescriptor> ByType = BuildByType();

    /// <summary>
    /// Returns the descriptor array itself, in declaration order, typed as a read-only list.
    /// </summary>
    public static IReadOnlyList<PacketDescriptor> All => Descriptors;

    /// <summary>
    /// Throws InvalidOperationException naming the id when it has no entry; code that handles ids
    /// taken from received bytes uses TryResolve instead, as PacketInboundPolicy does.
    /// </summary>
    public static PacketDescriptor Resolve(PacketId id)
    {
        if (ById.TryGetValue(id, out var descriptor))
            return descriptor;

        throw new InvalidOperationException($"No packet descriptor registered for id {id}");
    }

    /// <summary>
    /// On a miss this returns false and leaves descriptor at its default value.
    /// </summary>
    public static bool TryResolve(PacketId id, out PacketDescriptor descriptor)
        => ById.TryGetValue(id, out descriptor);

    /// <summary>
    /// A null type makes Dictionary.TryGetValue throw ArgumentNullException; the not-found message
    /// uses type.Name, which omits the namespace.
    /// </summary>
    public static PacketDescriptor Resolve(Type type)
    {
        if (ByType.TryGetValue(type, out var descriptor))
            return descriptor;

        throw new InvalidOperationException($"No packet descriptor registered for type {type.Name}");
    }

    /// <summary>
    /// Uses the runtime type from GetType(), so a packet resolves only if its concrete class has
    /// its own entry; a null packet throws NullReferenceException before any lookup.
    /// </summary>
    public static PacketDescriptor Resolve(IPacket packet)
        => Resolve(packet.GetType());

    /// <summary>
    /// Throws as Resolve(PacketId) does for an unregistered id; for example, VoiceFrame yields 2048
    /// and HandshakeRequest yields 65536.
    /// </summary>
    public static int GetMaxBytes(PacketId id)
        => Resolve(id).MaxBytes;

    /// <summary>
    /// Reports every problem found in a single result rather than stopping at the first. It uses
    /// its own sets instead of ById and ByType, because those keep only the first entry for a
    /// repeated key, which would hide duplicates.
    /// </summary>
    public static PacketDescriptorValidation Validate()
    {
        // Collects every enum value that no descriptor carries; the table is scanned once for each
        // enum value.
        var missingPacketIds = Enum.GetValues(typeof(PacketId))
            .Cast<PacketId>()
            .Where(id => Descriptors.All(d => d.Id != id))
            .ToArray();

        var invalidTypes = new List<string>();
        var packetMismatches = new List<string>();
        var descriptorIssues = new List<string>();
        var duplicateTypes = new HashSet<Type>();
        var duplicateTypeNames = new List<string>();
        var duplicateIds = new HashSet<PacketId>();

        foreach (var descriptor in Descriptors)
        {
            // HashSet.Add returns false on a repeat, so an id used three times produces two
            // "duplicate id" lines. Duplicate ids go into descriptorIssues rather than into a list
            // of their own.
            if (!duplicateIds.Add(descriptor.Id))
                descriptorIssues.Add($"duplicate id {descriptor.Id}");

            // Duplicate types are reported by name in their own list. Both duplicate checks run
            // before the IPacket test, so invalid types are still counted.
            if (!duplicateTypes.Add(descriptor.Type))
                duplicateTypeNames.Add(descriptor.Type.Name);

            // A type that does not implement IPacket gets no further checks; continue skips the
            // direction, size and instance comparisons.
            if (!typeof(IPacket).IsAssignableFrom(descriptor.Type))
            {
                invalidTypes.Add(descriptor.Type.Name);
                continue;
            }

            if (descriptor.Direction == PacketDirection.None)
                descriptorIssues.Add($"{descriptor.Type.Name}: missing direction");

            // Accepts 1 through 65536 inclusive: 65536 (1024 * 64) passes, while 0 or 65537 is
            // reported together with the offending value.
            if (descriptor.MaxBytes is <= 0 or > 65536)
                descriptorIssues.Add($"{descriptor.Type.Name}: invalid max bytes {descriptor.MaxBytes}");

            // Activator.CreateInstance needs a public parameterless constructor and throws when
            // there is none, so such a type aborts Validate instead of being listed. It also runs
            // the packet's constructor. A result that is not an IPacket is listed as invalid and
            // skipped.
            if (Activator.CreateInstance(descriptor.Type) is not IPacket instance)
            {
                invalidTypes.Add(descriptor.Type.Name);
                continue;
            }

            // The id and flag comparisons both run, so one type can produce two mismatch lines.
            if (instance.Id != descriptor.Id)
            {
                packetMismatches.Add(
                    $"{descriptor.Type.Name}: descriptor id={descriptor.Id}, packet id={instance.Id}");
            }

            // For example, a packet reporting Unsequenced against a Reliable entry yields
            // "descriptor flag=Reliable, packet flag=Unsequenced".
            if (instance.Flag != descriptor.Flag)
            {
                packetMismatches.Add(
                    $"{descriptor.Type.Name}: descriptor flag={descriptor.Flag}, packet flag={instance.Flag}");
            }
        }

        // Passed by position: missing ids, invalid type names, id and flag mismatches, duplicate
        // type names, then the remaining issues, which include duplicate ids.
        return new PacketDescriptorValidation(
            missingPacketIds,
            invalidTypes.ToArray(),
            packetMismatches.ToArray(),
            duplicateTypeNames.ToArray(),
            descriptorIssues.ToArray());
    }

    /// <summary>
    /// TryAdd keeps the first descriptor for a repeated id and ignores later ones without throwing,
    /// so a duplicate entry cannot break type initialization; duplicates surface only through
    /// Validate.
    /// </summary>
    private static IReadOnlyDictionary<PacketId, PacketDescriptor> BuildById()
    {
        var byId = new Dictionary<PacketId, PacketDescriptor>();
        foreach (var descriptor in Descriptors)
            byId.TryAdd(descriptor.Id, descriptor);

        return byId;
    }

    /// <summary>
    /// Follows the same first-wins rule as BuildById, keyed by each descriptor's Type.
    /// </summary>
    private static IReadOnlyDictionary<Type, PacketDescriptor> BuildByType()
    {
        var byType = new Dictionary<Type, PacketDescriptor>();
        foreach (var descriptor in Descriptors)
            byType.TryAdd(descriptor.Type, descriptor);

        return byType;
    }
}
