using ButlersMansion.Core.Logging;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Match.World;
using ButlersMansion.Network.Protocol;
using Godot;

namespace ButlersMansion.Game.World.Locking;

/// <summary>
/// Server-side world control that toggles the lock state of another lockable world object.
/// When tapped, it flips the target's <see cref="ILockableOwner.Lockable"/> state, broadcasts the
/// target's new state, and fires a world event so server rules can react.
/// </summary>
/// <remarks>
/// This is a server-only entity with no physical presence — the client never sees it. The interactable
/// descriptor describes the tap on the <b>target</b>, so the relative "Lock"/"Unlock" labelling
/// lives here rather than on the target itself.
/// </remarks>
public sealed class ServerLockControl : IServerWorldObject, IInteractableTap, IServerWorldObjectValidator
{
    /// <summary>
    /// Raw id as configured; only resolved to an object in Validate, so taps before Validate see no
    /// target.
    /// </summary>
    private readonly string _targetId;
    private readonly LockControlAuthority _authority;
    private readonly string? _requiredCapabilityId;
    private readonly string _lockLabel;
    private readonly string _unlockLabel;

    /// <summary>Resolved during <see cref="Validate"/>.</summary>
    private IServerWorldObject? _target;

    public string Id { get; }
    public Vector3 Position { get; }

    public ServerLockControl(
        string id,
        Vector3 position,
        string targetId,
        LockControlAuthority authority,
        string? requiredCapabilityId,
        string lockLabel,
        string unlockLabel)
    {
        Id = id;
        Position = position;
        _targetId = targetId ?? string.Empty;
        _authority = authority;
        // Blank capability ids become null, which HasAuthority treats as "nobody qualifies" rather
        // than matching an empty capability.
        _requiredCapabilityId = string.IsNullOrWhiteSpace(requiredCapabilityId) ? null : requiredCapabilityId;
        // Blank labels fall back to defaults so the descriptor never shows an empty action name.
        _lockLabel = string.IsNullOrWhiteSpace(lockLabel) ? "Lock" : lockLabel;
        _unlockLabel = string.IsNullOrWhiteSpace(unlockLabel) ? "Unlock" : unlockLabel;
    }

    // --- IServerWorldObject ------------------------------------------------

    /// <summary>No visual or network representation of its own.</summary>
    public IPacket? BuildStatePacket() => null;

    // --- IInteractable -----------------------------------------------------

    public InteractionDescriptor? GetDescriptor(in InteractionContext ctx)
    {
        if (!ctx.IsAlive)
        {
            return null;
        }
        // The type check also covers an unresolved target, since _target stays null whenever
        // Validate rejected the id.
        if (_target is not ILockableOwner)
        {
            return null; // Target missing or wrong kind — stay silent. Warned in Validate.
        }
        if (!HasAuthority(ctx))
        {
            return null;
        }

        var isLocked = ((ILockableOwner)_target!).Lockable.IsLocked;
        // The label names the action a tap would perform, so a locked target offers the unlock
        // label.
        return InteractionDescriptor.Tap(isLocked ? _unlockLabel : _lockLabel, "");
    }

    // --- IInteractableTap --------------------------------------------------

    void IInteractableTap.OnTap(int peerId, WorldObjects hub) => OnTap(peerId, hub);

    public void OnTap(int peerId, IServerWorldRuntime hub)
    {
        if (_target is not ILockableOwner owner)
        {
            Log.Warn("Lock", $"Lock control '{Id}' tapped but target '{_targetId}' is missing or not lockable");
            return;
        }

        var newState = !owner.Lockable.IsLocked;
        // The flip is read then written in two steps; a false return means the state did not
        // change and nothing is published.
        if (!owner.Lockable.TrySetLocked(newState))
        {
            return; // No change — don't broadcast.
        }

        // Publish the target's new state.
        var packet = _target!.BuildStatePacket();
        if (packet is not null)
        {
            hub.Broadcast(packet);
        }

        // The event is keyed by the target's id, not this control's, so rules react to the object
        // that changed.
        hub.FireEvent(_target!.Id, newState ? "lock.locked" : "lock.unlocked");
        Log.Info("Lock", $"Lock control '{Id}' -> {(newState ? "locked" : "unlocked")} '{_target.Id}' (peer {peerId})");
    }

    // --- IServerWorldObjectValidator ---------------------------------------

    void IServerWorldObjectValidator.Validate(WorldObjects hub) => Validate(hub);

    public void Validate(IServerWorldRuntime hub)
    {
        if (string.IsNullOrWhiteSpace(_targetId))
        {
            Log.Warn("Lock", $"Lock control '{Id}' has no target id");
            return;
        }

        if (!hub.TryGetServerObject(_targetId, out var target))
        {
            Log.Warn("Lock", $"Lock control '{Id}' target '{_targetId}' was not registered");
            return;
        }
        if (target is not ILockableOwner)
        {
            Log.Warn("Lock", $"Lock control '{Id}' target '{_targetId}' is not lockable");
            return;
        }

        // Assigned only after every check passes, so a bad configuration leaves the control inert.
        _target = target;

        // Only warns: HasAuthority then denies everyone, so the control stays visible to no one.
        if (_authority == LockControlAuthority.RequiresCapability && _requiredCapabilityId is null)
        {
            Log.Warn("Lock", $"Lock control '{Id}' is RequiresCapability but has no capability id");
        }
    }

    // --- Helpers -----------------------------------------------------------

    private bool HasAuthority(in InteractionContext ctx)
    {
        // Any value other than Manual requires the capability, so unknown authority modes fail
        // closed.
        return _authority switch
        {
            LockControlAuthority.Manual => true,
            _ => _requiredCapabilityId is not null
                 && ctx.HasCapability(_requiredCapabilityId),
        };
    }
}
