/*
 * Tracks the app's network connection lifecycle as a guarded state machine, along with a status
 * text, the time of the last transition, a last-error message with a password-required flag, and a
 * one-shot voluntary-disconnect flag. Every Start, Mark, Fail and SetIdle call goes through
 * TransitionTo, which rejects disallowed moves, stamps the time from the tick source, clears the
 * error on some entries and raises Changed. Callers poll HasTimedOut with their own clock reading.
 */
using Godot;

namespace ButlersMansion.App;

internal sealed class AppConnectionState
{
    /// <summary>
    /// Measured from the last transition, and only while Connecting, Hosting or Handshaking.
    /// </summary>
    public const uint JoinTimeoutMs = 10000;

    private readonly System.Func<ulong> _ticksProvider;
    private string? _lastError;
    private bool _lastErrorWasPasswordRequired;
    private bool _voluntaryDisconnect;
    private AppLifecycleState _lifecycle = AppLifecycleState.Idle;
    private ulong _lifecycleStartedAtMs;
    private string _statusText = string.Empty;

    public AppConnectionState(System.Func<ulong>? ticksProvider = null)
    {
        // Without an injected clock, Godot's engine millisecond ticks are used, so nowMs passed to
        // HasTimedOut should come from the same source.
        _ticksProvider = ticksProvider ?? Godot.Time.GetTicksMsec;
    }

    public AppLifecycleState Lifecycle => _lifecycle;
    public bool IsJoinPending => IsPendingLifecycle(_lifecycle);
    public string JoinStatusText => _statusText;
    public bool HasLastError => _lastError != null;
    public bool LastErrorWasPasswordRequired => _lastErrorWasPasswordRequired;

    public event System.Action? Changed;

    public bool HasTimedOut(ulong nowMs)
    {
        // Example: the state was entered at 5000 ms and it is now 15000 ms, so 10000 >= 10000 and
        // this returns true.
        return IsTimeoutLifecycle(_lifecycle) && nowMs - _lifecycleStartedAtMs >= JoinTimeoutMs;
    }

    public string? PeekLastError()
    {
        return _lastError;
    }

    /// <summary>
    /// Resets both the message and the password flag, so a given error is handed out once.
    /// </summary>
    public string? ConsumeLastError()
    {
        var lastError = _lastError;
        _lastError = null;
        _lastErrorWasPasswordRequired = false;
        return lastError;
    }

    public void ClearLastError()
    {
        _lastError = null;
        _lastErrorWasPasswordRequired = false;
    }

    /// <summary>
    /// Leaves the lifecycle untouched; passing notify false lets a caller set the error without
    /// firing Changed.
    /// </summary>
    public void SetLastError(string? message, bool notify = true, bool passwordRequired = false)
    {
        _lastError = message;
        _lastErrorWasPasswordRequired = passwordRequired;
        if (notify)
            Changed?.Invoke();
    }

    public void StartConnecting(string statusText)
    {
        TransitionTo(AppLifecycleState.Connecting, statusText);
    }

    public void StartHosting(string statusText)
    {
        TransitionTo(AppLifecycleState.Hosting, statusText);
    }

    public void StartHandshaking(string statusText)
    {
        TransitionTo(AppLifecycleState.Handshaking, statusText);
    }

    public void MarkConnected()
    {
        TransitionTo(AppLifecycleState.Connected, string.Empty);
    }

    public void StartDisconnecting(string statusText)
    {
        TransitionTo(AppLifecycleState.Disconnecting, statusText);
    }

    /// <summary>
    /// The error is stored before the transition, so Changed handlers already see it. Error is
    /// allowed from any state.
    /// </summary>
    public void Fail(string message, bool notify = true, bool passwordRequired = false)
    {
        _lastError = message;
        _lastErrorWasPasswordRequired = passwordRequired;
        TransitionTo(AppLifecycleState.Error, string.Empty, notify);
    }

    public void SetIdle()
    {
        TransitionTo(AppLifecycleState.Idle, string.Empty);
    }

    public void MarkVoluntaryDisconnect()
    {
        // Survives state transitions until ConsumeVoluntaryDisconnect reads and resets it.
        _voluntaryDisconnect = true;
    }

    public bool ConsumeVoluntaryDisconnect()
    {
        var wasVoluntary = _voluntaryDisconnect;
        _voluntaryDisconnect = false;
        return wasVoluntary;
    }

    private void TransitionTo(AppLifecycleState next, string statusText, bool notify = true)
    {
        if (!CanTransition(_lifecycle, next))
            throw new System.InvalidOperationException($"Invalid app lifecycle transition {_lifecycle} -> {next}.");

        _lifecycle = next;
        _statusText = statusText;
        // The time is restamped even when next equals the current state, so re-entering Connecting
        // restarts the timeout window.
        _lifecycleStartedAtMs = _ticksProvider();
        if (next is AppLifecycleState.Connecting
            or AppLifecycleState.Hosting
            or AppLifecycleState.Connected)
        {
            // Handshaking, Disconnecting, Idle and Error keep any earlier error.
            _lastError = null;
            _lastErrorWasPasswordRequired = false;
        }
        if (notify)
            Changed?.Invoke();
    }

    private static bool CanTransition(AppLifecycleState current, AppLifecycleState next)
    {
        // Same-state moves are always allowed, which lets a caller update the status text or
        // restart the timer.
        if (current == next)
            return true;

        if (next == AppLifecycleState.Error || next == AppLifecycleState.Idle)
            return true;

        // Example: Hosting to Connected throws, so a host must pass through Handshaking first.
        // Disconnecting can only move to Connecting or Hosting, apart from the Error and Idle
        // moves above.
        return current switch
        {
            AppLifecycleState.Idle =>
                next is AppLifecycleState.Connecting
                    or AppLifecycleState.Hosting
                    or AppLifecycleState.Disconnecting,
            AppLifecycleState.Connecting =>
                next is AppLifecycleState.Handshaking
                    or AppLifecycleState.Hosting
                    or AppLifecycleState.Disconnecting,
            AppLifecycleState.Hosting =>
                next is AppLifecycleState.Handshaking
                    or AppLifecycleState.Disconnecting,
            AppLifecycleState.Handshaking =>
                next is AppLifecycleState.Connected
                    or AppLifecycleState.Disconnecting,
            AppLifecycleState.Connected =>
                next is AppLifecycleState.Connecting
                    or AppLifecycleState.Hosting
                    or AppLifecycleState.Disconnecting,
            AppLifecycleState.Disconnecting =>
                next is AppLifecycleState.Connecting
                    or AppLifecycleState.Hosting,
            AppLifecycleState.Error =>
                next is AppLifecycleState.Connecting
                    or AppLifecycleState.Hosting
                    or AppLifecycleState.Disconnecting,
            _ => false,
        };
    }

    private static bool IsPendingLifecycle(AppLifecycleState lifecycle)
    {
        // Disconnecting counts as pending here but is left out of IsTimeoutLifecycle, so it never
        // times out.
        return lifecycle is AppLifecycleState.Connecting
            or AppLifecycleState.Hosting
            or AppLifecycleState.Handshaking
            or AppLifecycleState.Disconnecting;
    }

    private static bool IsTimeoutLifecycle(AppLifecycleState lifecycle)
    {
        return lifecycle is AppLifecycleState.Connecting
            or AppLifecycleState.Hosting
            or AppLifecycleState.Handshaking;
    }
}
