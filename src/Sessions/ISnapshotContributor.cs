/*
 * Saves and restores one part of a snapshot as bytes, under a key and an order value.
 */
namespace ButlersMansion.Sessions;

public interface ISnapshotContributor
{
    string SnapshotKey { get; }
    int SnapshotOrder { get; }
    byte[] WriteSnapshot();
    void ReadSnapshot(byte[] data);
}
