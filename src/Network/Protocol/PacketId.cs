namespace ButlersMansion.Network.Protocol;

/// <summary>
/// Byte-backed, so ids must stay within 0 to 255. Ids are grouped by feature in blocks of ten, with
/// gaps left inside blocks.
/// </summary>
public enum PacketId : byte
{
    /// <summary>
    /// No member uses 0, so a default or zeroed PacketId never names a packet.
    /// </summary>
    HandshakeRequest = 1,
    HandshakeAccepted = 2,
    ConnectionRejected = 3,
    ToastNotification = 4,
    MatchPlayersState = 10,
    SetReady = 11,
    RoleGrant = 12,
    AdvancePhaseRequest = 24,
    MatchPhaseChanged = 25,
    ResetToPrepareRequest = 26,
    MatchSceneLoadRequest = 27,
    MatchSceneLoaded = 28,
    MatchSceneLoadComplete = 29,
    PlayerTransform = 30,
    WorldTransforms = 31,
    PlayerTransformCorrection = 32,
    InteractBegin = 40,
    DoorState = 41,
    LampState = 42,
    WorldObjectEvent = 43,
    InteractEnd = 44,
    InteractCancel = 45,
    BarrelState = 46,
    LightSwitchKnobState = 48,
    OccupancySpotState = 49,
    WorldSnapshot = 50,
    FootstepRequest = 60,
    FootstepEvent = 61,
    RoundRulesState = 70,
    KillRequest = 71,
    BellMeetingRequest = 73,
    VoteCast = 74,
    KillCooldown = 75,
    VoiceFrameRequest = 80,
    VoiceFrame = 81,
    ConsoleCommandRequest = 90,
    ConsoleCommandResponse = 91,
    ServerConsoleMessage = 92,
    ChoreAssignment = 101,
    ChoreState = 103,
    InventoryState = 110,
    InventoryEquipRequest = 111,
    InventoryDropRequest = 112,
    InventoryUseRequest = 113,
}
