/*
 * Event name strings that a door fires when it opens or closes.
 */
namespace ButlersMansion.Game.World.Interactables.Door;

public static class DoorEvents
{
    public const string Opened = "door.opened";
    public const string Closed = "door.closed";
}
