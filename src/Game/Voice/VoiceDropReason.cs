/*
 * Names why a voice packet was dropped, grouped by encoder, server and listener stage.
 */
namespace ButlersMansion.Game.Voice;

public enum VoiceDropReason
{
    EncoderInputOverflow,
    EncoderException,
    EncoderQueueOverflow,
    ServerInvalidPayload,
    ServerRateLimit,
    ListenerInvalidPayload,
    ListenerLatePacket,
    ListenerQueueOverflow,
    ListenerGapSkip,
    ListenerDecoderException,
}
