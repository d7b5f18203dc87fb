/*
 * Event key strings for a gramophone starting or stopping.
 */
namespace ButlersMansion.Game.World.Props.Audio.Gramophone;

public static class GramophoneEvents
{
    public const string Started = "gramophone.started";
    public const string Stopped = "gramophone.stopped";
}
