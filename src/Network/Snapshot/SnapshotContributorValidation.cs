/*
 * Holds the result of contributor validation, which is valid only when both key lists are empty.
 */
namespace ButlersMansion.Network.Snapshot;

public readonly record struct SnapshotContributorValidation(
    string[] MissingCoreKeys,
    string[] DuplicateKeys
)
{
    public bool IsValid
    {
        get
        {
            return MissingCoreKeys.Length == 0 && DuplicateKeys.Length == 0;
        }
    }
}
