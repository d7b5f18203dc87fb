/*
 * Says who gets credit for a finished chore: only the acting assigned player, or every assigned
 * player.
 */
namespace ButlersMansion.Game.Chores;

public enum ChoreCreditPolicy : byte
{
    AssignedActorOnly,
    AllAssignedPlayers
}
