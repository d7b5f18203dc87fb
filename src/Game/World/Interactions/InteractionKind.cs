/*
 * Byte-sized kind of an interaction: a single tap or a hold.
 */
namespace ButlersMansion.Game.World.Interactions;

public enum InteractionKind : byte
{
    Tap,
    Hold
}
