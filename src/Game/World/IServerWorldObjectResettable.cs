/*
 * Lets a server world object return its state to a reset condition on request.
 */
namespace ButlersMansion.Game.World;

public interface IServerWorldObjectResettable
{
    void ResetWorldObjectState();
}
