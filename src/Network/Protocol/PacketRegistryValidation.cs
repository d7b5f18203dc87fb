/*
 * Holds the outcome of a packet registry check as four arrays of problems; the registry counts as
 * valid only when all four are empty.
 */
namespace ButlersMansion.Network.Protocol;

public readonly record struct PacketRegistryValidation(
    PacketId[] MissingIds,
    string[] InvalidTypes,
    string[] MismatchedIds,
    string[] DuplicateTypes)
{
    public bool IsValid =>
        MissingIds.Length == 0 &&
        InvalidTypes.Length == 0 &&
        MismatchedIds.Length == 0 &&
        DuplicateTypes.Length == 0;
}
