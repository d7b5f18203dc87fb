/*
 * Selects push-to-talk (0) or always-on (1) voice transmission for voice chat.
 */
namespace ButlersMansion.Core.Settings;

public enum VoiceTransmissionMode { PushToTalk = 0, AlwaysOn = 1 }
