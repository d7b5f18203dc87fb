/*
 * Gathers the event keys that world objects can fire, both as a single comma-separated string and
 * as an array.
 */
using ButlersMansion.Game.Chores;

namespace ButlersMansion.Game.World;

public static class GameplayEventKeys
{
    public const string InspectorHint =
        "door.opened,door.closed,lightswitch.click,lamp.startup,lamp.shutdown," +
        "chore.sweep.started,chore.sweep.cancelled,chore.sweep.zone_started,chore.sweep.zone_cancelled," +
        "chore.sweep.zone_swept,chore.sweep.completed,chore.laundry.placed,chore.laundry.completed," +
        "chore.fix_leakage.started,chore.fix_leakage.cancelled,chore.fix_leakage.completed";

    /// <summary>
    /// The five door, switch and lamp keys come first, and the spread then appends
    /// ChoreEventKeys.All in its own order.
    /// </summary>
    public static readonly string[] All =
    [
        "door.opened",
        "door.closed",
        "lightswitch.click",
        "lamp.startup",
        "lamp.shutdown",
        .. ChoreEventKeys.All
    ];
}
