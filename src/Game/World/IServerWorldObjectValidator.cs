/*
 * Lets a server world object check itself against the world objects hub it belongs to.
 */
using ButlersMansion.Match.World;

namespace ButlersMansion.Game.World;

public interface IServerWorldObjectValidator
{
    void Validate(WorldObjects hub);
}
