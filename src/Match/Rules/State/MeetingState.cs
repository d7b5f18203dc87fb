/*
 * Byte-sized meeting stage: none, notice, voting, or vote result.
 */
namespace ButlersMansion.Match.Rules.State;

public enum MeetingState : byte
{
    None,
    Notice,
    Voting,
    VoteResult
}
