/*
 * Lists the six signed local axes an audio emitter may treat as its forward direction.
 */
namespace ButlersMansion.Game.Audio;

public enum AudioEmitterForwardAxis
{
    NegativeZ,
    PositiveZ,
    PositiveX,
    NegativeX,
    PositiveY,
    NegativeY
}
