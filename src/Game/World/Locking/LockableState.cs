/*
 * Holds a lock flag that starts at its initial value. Changed is raised with the new value only on
 * a real change, through either TrySetLocked or Reset, so redundant calls are silent.
 */
using System;

namespace ButlersMansion.Game.World.Locking;

public sealed class LockableState
{
    public LockableState(bool initiallyLocked)
    {
        InitiallyLocked = initiallyLocked;
        IsLocked = initiallyLocked;
    }

    public bool InitiallyLocked { get; }
    public bool IsLocked { get; private set; }

    public event Action<bool>? Changed;

    public void Reset()
    {
        if (IsLocked == InitiallyLocked)
            return;

        IsLocked = InitiallyLocked;
        Changed?.Invoke(IsLocked);
    }

    public bool TrySetLocked(bool locked)
    {
        if (IsLocked == locked)
            return false;

        IsLocked = locked;
        Changed?.Invoke(IsLocked);
        return true;
    }
}
