using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Rules.State;

namespace ButlersMansion.Match.Rules.Policy;

/// <summary>Meeting call validation and state machine</summary>
public static class MeetingCallPolicy
{
    /// <summary>
    /// Pure predicate.
    /// </summary>
    public static bool CanCall(bool roundStarted, MatchPhase phase, MeetingState currentMeetingState, bool callerAlive)
    {
        // A meeting can only start from no meeting, during the action phase, by a living caller.
        return roundStarted
            && phase == MatchPhase.Action
            && currentMeetingState == MeetingState.None
            && callerAlive;
    }

    /// <summary>
    /// Notice leads to Voting and Voting to VoteResult; any other state, VoteResult included, maps
    /// to None, as the server's meeting timer steps them.
    /// </summary>
    public static MeetingState NextTimedState(MeetingState current)
    {
        return current switch
        {
            MeetingState.Notice => MeetingState.Voting,
            MeetingState.Voting => MeetingState.VoteResult,
            _ => MeetingState.None
        };
    }
}
