using ButlersMansion.Game.World;

namespace ButlersMansion.Game.Chores;

/// <summary>
/// A world object source that also names which chore it belongs to.
/// </summary>
public interface IChorePartSource : IWorldObjectSource
{
    // Empty means "derive from chore definition later". Only explicit non-empty overrides are allowed.
    string EffectiveChoreId { get; }
}
