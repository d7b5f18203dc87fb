/*
 * Kinds of UI sound cues, from hover and select to chat messages.
 */
namespace ButlersMansion.UI.Audio;

public enum UiSoundKind
{
    Hover,
    Select,
    Back,
    Tab,
    Slider,
    Move,
    Denied,
    ChatMessage
}
