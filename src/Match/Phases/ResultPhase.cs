/*
 * Shows the result for five seconds after entry. After that, each server tick calls the rules'
 * post-result advance.
 */
namespace ButlersMansion.Match.Phases;

public class ResultPhase : IMatchPhase
{
    public MatchPhase Id => MatchPhase.Result;

    private const uint ResultDurationMs = 5_000;

    private ulong _enteredAtMs;

    /// <summary>
    /// Both server and client stamp the entry time, but only the server's OnTick reads it.
    /// </summary>
    public void Enter(Match match) => _enteredAtMs = Godot.Time.GetTicksMsec();

    public void Exit(Match match)  { }

    public void OnTick(Match match)
    {
        if (!match.Services.Transport.IsServer)
        {
            return;
        }
        if (Godot.Time.GetTicksMsec() - _enteredAtMs < ResultDurationMs)
        {
            return;
        }
        match.Rules.ServerAdvanceAfterResult();
    }

    public byte[] WriteState() => System.Array.Empty<byte>();

    public void ReadState(byte[] data) { }
}
