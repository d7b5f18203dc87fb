/*
 * Runs the lobby ready countdown on the server and mirrors it on clients. On each server tick it
 * checks that the lobby scene is settled, that the player count meets the mode minimum and that
 * everyone is ready. If so, it starts a 10-second countdown and rebroadcasts whenever the
 * displayed whole second changes. At zero it switches to the mansion scene, whose completion
 * callback moves the machine to RoleReveal. Clients receive the remaining milliseconds and count
 * down locally from the time they received them. If any condition fails, the countdown is
 * cancelled and the reset is broadcast.
 */
using ButlersMansion.Match.Scenes;
using MessagePack;

namespace ButlersMansion.Match.Phases;

public class PreparePhase : IMatchPhase
{
    public const uint ReadyCountdownMs = 10_000;

    /// <summary>
    /// State bytes arrive over the network, so deserialization uses MessagePack's untrusted-data
    /// security settings.
    /// </summary>
    private static readonly MessagePackSerializerOptions MsgPackOpts = MessagePack.Resolvers.StandardResolver.Options.WithSecurity(MessagePackSecurity.UntrustedData);

    [MessagePackObject]
    public sealed class PreparePhaseState
    {
        [Key(0)] public bool CountdownActive { get; set; }
        [Key(1)] public uint CountdownRemainingMs { get; set; }
        [Key(2)] public bool Starting { get; set; }
    }

    private bool _countdownActive;
    private bool _starting;
    /// <summary>
    /// Once the mansion load has begun, this stops server ticks from restarting the countdown or
    /// starting the load again.
    /// </summary>
    private bool _transitionRequested;
    /// <summary>
    /// The server times the countdown from this start stamp. Clients leave it at 0 and count from
    /// _remainingAtReceiveMs and _stateReceivedAtMs instead.
    /// </summary>
    private ulong _countdownStartedAtMs;
    private uint _remainingAtReceiveMs;
    private ulong _stateReceivedAtMs;
    private int _lastBroadcastSecond = -1;

    public MatchPhase Id => MatchPhase.Prepare;

    public bool CountdownActive => _countdownActive;
    public bool IsStarting => _starting;
    public uint CountdownRemainingMs => ComputeRemainingMs();

    public void Enter(Match match)
    {
        if (!match.Services.Transport.IsServer)
        {
            return;
        }

        ResetLocalState();
        match.ServerResetForPrepare();
        match.SceneDirector.ServerSwitchScene(MatchSceneId.Lobby);
    }

    public void Exit(Match match)
    {
        ResetLocalState();
    }

    public void OnTick(Match match)
    {
        if (!match.Services.Transport.IsServer)
        {
            return;
        }

        if (_transitionRequested)
        {
            return;
        }

        if (!CanRunCountdown(match))
        {
            ResetCountdown(match);
            return;
        }

        if (!_countdownActive)
        {
            StartCountdown(match);
            return;
        }

        if (CountdownRemainingMs == 0)
        {
            BeginMansionLoad(match);
            return;
        }

        BroadcastWhenDisplayedSecondChanges(match);
    }

    public byte[] WriteState() => MessagePackSerializer.Serialize(new PreparePhaseState
    {
        CountdownActive = _countdownActive,
        CountdownRemainingMs = CountdownRemainingMs,
        Starting = _starting,
    }, MsgPackOpts);

    public void ReadState(byte[] data)
    {
        if (data.Length == 0)
        {
            ResetLocalState();
            return;
        }

        var state = MessagePackSerializer.Deserialize<PreparePhaseState>(data, MsgPackOpts);
        _countdownActive = state.CountdownActive;
        _starting = state.Starting;
        _transitionRequested = state.Starting;
        // Zeroing the start stamp makes ComputeRemainingMs use the received remainder, counted
        // down from the local receive time.
        _countdownStartedAtMs = 0;
        _remainingAtReceiveMs = state.CountdownRemainingMs;
        _stateReceivedAtMs = Godot.Time.GetTicksMsec();
    }

    private bool CanRunCountdown(Match match) =>
        match.SceneDirector.CurrentSceneId == MatchSceneId.Lobby &&
        !match.SceneDirector.IsServerTransitionInProgress &&
        match.Players.Players.Count >= match.Mode.MinPlayers &&
        match.Players.AreAllReady();

    private void StartCountdown(Match match)
    {
        _countdownActive = true;
        _starting = false;
        _countdownStartedAtMs = Godot.Time.GetTicksMsec();
        _lastBroadcastSecond = -1;
        BroadcastWhenDisplayedSecondChanges(match);
    }

    private void ResetCountdown(Match match)
    {
        // When nothing is running this returns early, so the per-tick check does not broadcast on
        // every tick while players are not ready.
        if (!_countdownActive && !_starting)
        {
            return;
        }

        _countdownActive = false;
        _starting = false;
        _countdownStartedAtMs = 0;
        _remainingAtReceiveMs = 0;
        _stateReceivedAtMs = 0;
        _lastBroadcastSecond = -1;
        match.PhaseMachine.BroadcastCurrentState();
    }

    private void BeginMansionLoad(Match match)
    {
        _countdownActive = false;
        _starting = true;
        _transitionRequested = true;
        // Clients see Starting before the scene switch begins.
        match.PhaseMachine.BroadcastCurrentState();

        var switched = match.SceneDirector.ServerSwitchScene(MatchSceneId.Mansion, () => match.PhaseMachine.TransitionTo(MatchPhase.RoleReveal));
        // If the switch is refused, the flags are cleared. _countdownActive is already false, so
        // the next eligible tick starts a fresh 10-second countdown.
        if (!switched)
        {
            _starting = false;
            _transitionRequested = false;
            match.PhaseMachine.BroadcastCurrentState();
        }
    }

    private void BroadcastWhenDisplayedSecondChanges(Match match)
    {
        // The value rounds up: 9,001 to 10,000 ms shows as 10 and 1 to 1,000 ms shows as 1. A
        // broadcast therefore happens about once per second of countdown.
        var displayedSecond = Godot.Mathf.CeilToInt(CountdownRemainingMs / 1000f);
        if (displayedSecond == _lastBroadcastSecond)
        {
            return;
        }

        _lastBroadcastSecond = displayedSecond;
        match.PhaseMachine.BroadcastCurrentState();
    }

    private uint ComputeRemainingMs()
    {
        if (!_countdownActive)
        {
            return 0;
        }

        var now = Godot.Time.GetTicksMsec();
        if (_countdownStartedAtMs > 0)
        {
            var elapsed = now - _countdownStartedAtMs;
            // On the server, 3,500 ms elapsed leaves 6,500 ms. At or past 10,000 ms the result is
            // clamped to 0 instead of wrapping the uint.
            return elapsed < ReadyCountdownMs ? ReadyCountdownMs - (uint)elapsed : 0;
        }

        // Without a receive time, the stored remainder is returned unchanged.
        if (_stateReceivedAtMs == 0)
        {
            return _remainingAtReceiveMs;
        }

        var sinceReceive = now - _stateReceivedAtMs;
        // On a client, 4,000 ms received and 1,200 ms since then gives 2,800 ms, clamped at 0.
        return sinceReceive >= _remainingAtReceiveMs ? 0 : _remainingAtReceiveMs - (uint)sinceReceive;
    }

    private void ResetLocalState()
    {
        _countdownActive = false;
        _starting = false;
        _transitionRequested = false;
        _countdownStartedAtMs = 0;
        _remainingAtReceiveMs = 0;
        _stateReceivedAtMs = 0;
        _lastBroadcastSecond = -1;
    }
}
