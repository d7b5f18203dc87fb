/*
 * Outcome of adding one snapshot chunk to reassembly.
 */
namespace ButlersMansion.Network.Snapshot;

internal enum SnapshotChunkReassemblyStatus
{
    Accepted,
    Completed,
    Stale,
    Rejected,
}
