/*
 * Holds the current session, which may be null, and raises events when a session starts or ends.
 */
using System;

namespace ButlersMansion.Sessions;

public interface ISessionRegistry
{
    Session? Current { get; }
    event Action<Session>? Started;
    event Action? Ended;
}
