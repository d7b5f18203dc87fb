/*
 * Forwards chore event keys to WorldObjects.FireEvent, skipping any call whose object id or key is
 * null, empty or whitespace. The pair helpers fire the part's event first, then the chore's.
 */
using ButlersMansion.Match.World;
namespace ButlersMansion.Game.Chores
{
internal static class ChoreEventEmitter
{
    public static void Fire(WorldObjects worldObjects, string objectId, string eventKey)
    {
        if (string.IsNullOrWhiteSpace(objectId)) return;
        if (string.IsNullOrWhiteSpace(eventKey)) return;
        worldObjects.FireEvent(objectId, eventKey);
    }

    public static void FirePartAndChore(WorldObjects worldObjects, string choreId, string partObjectId, string partEventKey, string choreEventKey)
    {
        Fire(worldObjects, partObjectId, partEventKey);
        // Each Fire call runs its own checks, so a blank part id or key still lets the chore event
        // fire.
        Fire(worldObjects, choreId, choreEventKey);
    }

    public static void FireSameOnPartAndChore(WorldObjects worldObjects, string choreId, string partObjectId, string eventKey)
    {
        FirePartAndChore(worldObjects, choreId, partObjectId, eventKey, eventKey);
    }
}
}
