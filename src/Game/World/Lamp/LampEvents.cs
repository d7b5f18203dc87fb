/*
 * Event name strings that a lamp fires when it starts up or shuts down.
 */
namespace ButlersMansion.Game.World.Lamp;

public static class LampEvents
{
    public const string Startup = "lamp.startup";
    public const string Shutdown = "lamp.shutdown";
}
