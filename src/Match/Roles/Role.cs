/*
 * Byte-sized match roles with fixed values; Unassigned is zero.
 */
namespace ButlersMansion.Match.Roles;

public enum Role : byte
{
    Unassigned = 0,
    Innocent   = 1,
    Murderer   = 2,
}
