/*
 * Holds one constant: the Godot group name used to tag audio authoring visuals.
 */
namespace ButlersMansion.Game.Audio;

internal static class AudioAuthoringVisuals
{
    public const string GroupName = "audio_authoring_visuals";
}
