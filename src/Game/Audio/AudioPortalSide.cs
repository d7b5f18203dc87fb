/*
 * Says which side of an audio portal applies: none, front or back.
 */
namespace ButlersMansion.Game.Audio;

internal enum AudioPortalSide
{
    None,
    Front,
    Back
}
