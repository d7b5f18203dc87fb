/*
 * The Action phase does nothing on enter, exit or tick, writes an empty state and ignores any
 * state it reads.
 */
namespace ButlersMansion.Match.Phases;

public class ActionPhase : IMatchPhase
{
    public MatchPhase Id => MatchPhase.Action;

    public void Enter(Match match) { }

    public void Exit(Match match)  { }

    public void OnTick(Match match) { }

    public byte[] WriteState() => System.Array.Empty<byte>();

    public void ReadState(byte[] data) { }
}
