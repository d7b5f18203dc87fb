/*
 * Contract for a chore type: its id and display name, and a factory that builds the server-side
 * chore. Default members supply a basic definition and always-valid validation.
 */
using ButlersMansion.Match.Chores;
using ButlersMansion.Match.World;
namespace ButlersMansion.Game.Chores
{
public interface IChoreSource
{
    string ChoreId { get; }
    string DisplayName { get; }
    IServerChore CreateServerChore(WorldObjects worldObjects, ChoreSystem chores);
    ChoreDefinition Definition => ChoreDefinition.Basic(ChoreId, DisplayName);
    ChoreValidationResult ValidateChore(WorldObjects worldObjects) =>
        ChoreValidationResult.Valid();
}
}
