/*
 * Tags speech as normal or whispered, stored as one byte.
 */
namespace ButlersMansion.Game.Voice;

public enum VoiceSpeechMode : byte
{
    Normal,
    Whisper,
}
