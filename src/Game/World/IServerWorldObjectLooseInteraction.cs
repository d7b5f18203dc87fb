/*
 * Lets a server world object give its own radius for loose interaction.
 */
namespace ButlersMansion.Game.World;

public interface IServerWorldObjectLooseInteraction
{
    float LooseInteractionRadius { get; }
}
