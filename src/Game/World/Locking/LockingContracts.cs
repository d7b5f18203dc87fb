/*
 * Lets objects expose lock state and scene roots report whether they are locked, and defines lock
 * authority modes and lock event keys.
 */
namespace ButlersMansion.Game.World.Locking;

public interface ILockableOwner
{
    LockableState Lockable { get; }
}

public interface ILockableSceneRoot
{
    bool IsLocked { get; }
}

public enum LockControlAuthority : byte
{
    Manual,
    RequiresCapability,
}

public static class LockEvents
{
    public const string Locked = "lock.locked";
    public const string Unlocked = "lock.unlocked";
}
