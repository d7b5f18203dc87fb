/*
 * Keeps at most one session under an owner node and raises Started and Ended around each change.
 */
using System;
using ButlersMansion.Core.Logging;
using ButlersMansion.Sessions;
using Godot;

namespace ButlersMansion.App;

/// <summary>
/// Owns the single currently active gameplay session.
/// </summary>
internal sealed class AppSessionController : ISessionRegistry
{
    private readonly Node _owner;
    private Session? _current;

    public AppSessionController(Node owner)
    {
        _owner = owner;
    }

    public Session? Current => _current;

    public event Action<Session>? Started;

    public event Action? Ended;

    /// <summary>
    /// An existing session is cleared first, so Ended fires before the new Started. An unparented
    /// packet router is placed under the session so it enters the tree with it.
    /// </summary>
    public void Start(Session session)
    {
        if (_owner is null)
            throw new InvalidOperationException("A session owner node is required to start sessions.");

        if (_current is not null)
            ClearCurrent();

        if (session.Services.PacketRouter.GetParent() is null)
        {
            session.AddChild(session.Services.PacketRouter);
        }

        _current = session;
        _owner.AddChild(session);
        Started?.Invoke(session);
    }

    public void ClearCurrent()
    {
        var previous = _current;
        if (previous is null)
            return;

        // Current is already null when Ended fires, and the old node is freed only if it is still
        // valid.
        _current = null;

        Ended?.Invoke();

        if (GodotObject.IsInstanceValid(previous))
        {
            previous.QueueFree();
        }
    }
}
