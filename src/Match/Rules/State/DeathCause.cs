/*
 * Byte-backed death cause: Unknown or Murder.
 */
namespace ButlersMansion.Match.Rules.State;

public enum DeathCause : byte
{
    Unknown,
    Murder,
}
