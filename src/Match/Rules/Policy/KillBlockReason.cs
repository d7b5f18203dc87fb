/*
 * Why a kill attempt was blocked; None means it was allowed. The reasons cover role, phase, round,
 * meeting, cooldown, target and range or line-of-sight checks.
 */
namespace ButlersMansion.Match.Rules.Policy;

public enum KillBlockReason : byte
{
    None,
    NotMurderer,
    Dead,
    NotInActionPhase,
    RoundNotStarted,
    RoundEnded,
    VoteInProgress,
    OnCooldown,
    SelfTarget,
    UnknownTarget,
    TargetDead,
    TargetNotInnocent,
    TransformUnavailable,
    OutOfRange,
    LineOfSightBlocked
}
