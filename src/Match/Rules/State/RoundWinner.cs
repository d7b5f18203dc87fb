/*
 * Byte-sized round outcome: none, the innocents, or the murderer.
 */
namespace ButlersMansion.Match.Rules.State;

public enum RoundWinner : byte
{
    None,
    Innocents,
    Murderer
}
