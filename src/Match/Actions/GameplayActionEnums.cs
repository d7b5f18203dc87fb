/*
 * Lists why a gameplay action can be blocked, with None meaning no block, and a Flags set of the
 * effects an action has.
 */
using System;

namespace ButlersMansion.Match.Actions;

public enum GameplayActionBlockReason
{
    None,
    UnknownActor,
    Dead,
    Phase,
    Scene,
    UnknownTarget,
    TargetUnavailable,
    AlreadyOccupied,
    NotOccupant,
    InventoryFull,
    MissingCapability,
    Role,
    RoundState,
    Cooldown,
    SelfTarget,
    TargetHidden,
    TransformUnavailable,
    OutOfRange,
    LineOfSightBlocked,
    RejectedByRules,
    InvalidAction,
    NotAssigned,
    AlreadyComplete,
}

/// <summary>
/// Each effect takes its own bit, from 0 to 8, so values combine with bitwise OR; for example
/// WorldState | Inventory equals 3.
/// </summary>
[Flags]
public enum GameplayActionEffects
{
    None = 0,
    WorldState = 1 << 0,
    Inventory = 1 << 1,
    PlayerTransform = 1 << 2,
    PlayerLife = 1 << 3,
    Evidence = 1 << 4,
    Meeting = 1 << 5,
    AudioCue = 1 << 6,
    RoundRules = 1 << 7,
    Chore = 1 << 8,
}
