/*
 * Sets how a closed audio portal acts on sound: it blocks it or lets it leak through.
 */
namespace ButlersMansion.Game.Audio;

public enum AudioPortalClosedMode
{
    Blocked,
    LeakThrough
}
