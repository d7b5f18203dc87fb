/*
 * A match phase has enter, exit and tick hooks, and writes and reads its state as a byte array.
 */
namespace ButlersMansion.Match.Phases;

public interface IMatchPhase
{
    MatchPhase Id { get; }
    void Enter(Match match);
    void Exit(Match match);
    void OnTick(Match match);
    byte[] WriteState();
    void ReadState(byte[] data);
}
