/*
 * Event name string that a light switch fires when it is clicked.
 */
namespace ButlersMansion.Game.World.Interactables.LightSwitch;

public static class LightSwitchEvents
{
    public const string Click = "lightswitch.click";
}
