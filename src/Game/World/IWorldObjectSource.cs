/*
 * Gives a scene source's object id and creates the matching server-side world object.
 */
namespace ButlersMansion.Game.World;

public interface IWorldObjectSource
{
    string ObjectId { get; }
    IServerWorldObject CreateServerObject();
}
