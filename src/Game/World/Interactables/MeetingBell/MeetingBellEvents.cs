/*
 * Holds the event key string for ringing the meeting bell.
 */
namespace ButlersMansion.Game.World.Interactables.MeetingBell;

public static class MeetingBellEvents
{
    public const string Ring = "ring";
}
