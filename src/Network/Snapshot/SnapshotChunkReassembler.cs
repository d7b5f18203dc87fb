/*
 * Rebuilds snapshot payloads that arrive split into chunks, keeping a small set of partly received
 * snapshots keyed by id and reporting each chunk's outcome as a SnapshotChunkReassemblyResult.
 * Push validates a chunk, rejects ids at or behind the newest completed id, creates or reuses the
 * buffer for its id, and evicts the oldest buffers beyond the window. When the last slot fills, it
 * concatenates the pieces in index order, records the id as completed and discards every older
 * buffer. Id order uses wrapping comparison, so ids can roll past uint.MaxValue. Reset returns all
 * state to its initial empty form.
 */
using System;
using System.Collections.Generic;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Network.Snapshot;

/// <summary>
/// Outcome of one Push: Payload is set only for Completed, and Reason is empty for Accepted and
/// Completed.
/// </summary>
readonly struct SnapshotChunkReassemblyResult
{
    private SnapshotChunkReassemblyResult(
        SnapshotChunkReassemblyStatus status,
        uint snapshotId,
        byte[]? payload,
        string reason)
    {
        Status = status;
        SnapshotId = snapshotId;
        Payload = payload;
        Reason = reason;
    }

    public SnapshotChunkReassemblyStatus Status { get; }
    public uint SnapshotId { get; }
    public byte[]? Payload { get; }
    public string Reason { get; }

    public static SnapshotChunkReassemblyResult Accepted(uint snapshotId)
        => new(SnapshotChunkReassemblyStatus.Accepted, snapshotId, null, string.Empty);

    public static SnapshotChunkReassemblyResult Completed(uint snapshotId, byte[] payload)
        => new(SnapshotChunkReassemblyStatus.Completed, snapshotId, payload, string.Empty);

    public static SnapshotChunkReassemblyResult Stale(uint snapshotId, string reason)
        => new(SnapshotChunkReassemblyStatus.Stale, snapshotId, null, reason);

    public static SnapshotChunkReassemblyResult Rejected(uint snapshotId, string reason)
        => new(SnapshotChunkReassemblyStatus.Rejected, snapshotId, null, reason);
}

sealed class SnapshotChunkReassembler
{
    public const int DefaultMaxActiveSnapshots = 2;

    private readonly int _maxSnapshotChunks;
    private readonly int _maxActiveSnapshots;
    private readonly Dictionary<uint, ChunkBuffer> _activeSnapshots = new();
    private uint _latestCompletedSnapshotId;
    private bool _hasCompletedSnapshot;

    public SnapshotChunkReassembler(
        int maxSnapshotChunks,
        int maxActiveSnapshots = DefaultMaxActiveSnapshots)
    {
        if (maxSnapshotChunks <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxSnapshotChunks), "Max snapshot chunks must be positive");
        if (maxActiveSnapshots <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxActiveSnapshots), "Max active snapshots must be positive");

        _maxSnapshotChunks = maxSnapshotChunks;
        _maxActiveSnapshots = maxActiveSnapshots;
    }

    public int ActiveSnapshotCount => _activeSnapshots.Count;

    public SnapshotChunkReassemblyResult Push(SnapshotChunkPacket chunk)
    {
        // Structural checks run first, so a null payload or out-of-range index is reported as
        // Rejected before any state changes.
        if (!IsAcceptableChunk(chunk, _maxSnapshotChunks, out var rejection))
            return SnapshotChunkReassemblyResult.Rejected(chunk.SnapshotId, rejection);

        // Id 0 is refused outright; it is also the value _latestCompletedSnapshotId holds after
        // Reset.
        if (chunk.SnapshotId == 0)
            return SnapshotChunkReassemblyResult.Rejected(chunk.SnapshotId, "SnapshotId 0 is reserved");

        if (IsCompletedOrStale(chunk.SnapshotId))
        {
            return SnapshotChunkReassemblyResult.Stale(
                chunk.SnapshotId,
                $"snapshot id is not newer than completed id {_latestCompletedSnapshotId}");
        }

        // A new id takes the ChunkCount of its first chunk; later chunks must match it or are
        // rejected, leaving the buffer untouched.
        if (!_activeSnapshots.TryGetValue(chunk.SnapshotId, out var buffer))
        {
            buffer = new ChunkBuffer(chunk.ChunkCount);
            _activeSnapshots.Add(chunk.SnapshotId, buffer);

            // The new buffer is added before eviction, so it competes for the window too. Example
            // with a window of 2 holding 5 and 6: a chunk for 4 is added, 4 is the oldest, it is
            // removed and the chunk is reported Stale.
            var evictedSnapshotId = EvictOldestActiveSnapshots();
            if (evictedSnapshotId == chunk.SnapshotId)
            {
                return SnapshotChunkReassemblyResult.Stale(
                    chunk.SnapshotId,
                    $"snapshot id fell outside the {_maxActiveSnapshots}-snapshot reassembly window");
            }
        }
        else if (chunk.ChunkCount != buffer.ChunkCount)
        {
            return SnapshotChunkReassemblyResult.Rejected(
                chunk.SnapshotId,
                $"ChunkCount {chunk.ChunkCount} does not match existing count {buffer.ChunkCount}");
        }

        // Payload was checked non-null above. A repeated index overwrites the earlier piece
        // without counting it again.
        buffer.Store(chunk.ChunkIndex, chunk.Payload!);
        if (!buffer.IsComplete)
            return SnapshotChunkReassemblyResult.Accepted(chunk.SnapshotId);

        // On completion the buffer is removed and the id recorded before older partial snapshots
        // are dropped, so their later chunks are reported Stale.
        var payload = buffer.Concat();
        _activeSnapshots.Remove(chunk.SnapshotId);
        MarkCompleted(chunk.SnapshotId);
        DropCompletedOrStaleSnapshots();

        return SnapshotChunkReassemblyResult.Completed(chunk.SnapshotId, payload);
    }

    public void Reset()
    {
        _activeSnapshots.Clear();
        _latestCompletedSnapshotId = 0;
        _hasCompletedSnapshot = false;
    }

    /// <summary>
    /// Wrapping comparison on the 32-bit difference. Example: candidate 1 and reference 4294967295
    /// give a difference of 2, so 1 is newer. Equal ids give 0 and are not newer. A difference of
    /// exactly 2^31 reads as negative, so neither id counts as newer.
    /// </summary>
    public static bool IsNewerSnapshotId(uint candidate, uint reference)
        => unchecked((int)(candidate - reference)) > 0;

    /// <summary>
    /// Static check of count, index range and payload presence against a given chunk limit;
    /// rejection is empty exactly when true is returned.
    /// </summary>
    public static bool IsAcceptableChunk(
        SnapshotChunkPacket chunk,
        int maxSnapshotChunks,
        out string rejection)
    {
        if (chunk.ChunkCount <= 0)
        {
            rejection = "ChunkCount must be positive";
            return false;
        }

        if (chunk.ChunkCount > maxSnapshotChunks)
        {
            rejection = $"ChunkCount {chunk.ChunkCount} exceeds max {maxSnapshotChunks}";
            return false;
        }

        if (chunk.ChunkIndex < 0 || chunk.ChunkIndex >= chunk.ChunkCount)
        {
            rejection = $"ChunkIndex {chunk.ChunkIndex} out of range [0, {chunk.ChunkCount})";
            return false;
        }

        if (chunk.Payload is null)
        {
            rejection = "Payload must not be null";
            return false;
        }

        rejection = string.Empty;
        return true;
    }

    private bool IsCompletedOrStale(uint snapshotId)
        => _hasCompletedSnapshot && !IsNewerSnapshotId(snapshotId, _latestCompletedSnapshotId);

    /// <summary>
    /// Keeps the recorded id at the newest completed one, never moving it backward under the
    /// wrapping order.
    /// </summary>
    private void MarkCompleted(uint snapshotId)
    {
        if (!_hasCompletedSnapshot || IsNewerSnapshotId(snapshotId, _latestCompletedSnapshotId))
            _latestCompletedSnapshotId = snapshotId;

        _hasCompletedSnapshot = true;
    }

    /// <summary>
    /// Removes the oldest ids until the window fits and returns the last one removed, or null if
    /// none was removed; Push compares it to the incoming id.
    /// </summary>
    private uint? EvictOldestActiveSnapshots()
    {
        uint? evicted = null;
        while (_activeSnapshots.Count > _maxActiveSnapshots)
        {
            var oldest = FindOldestActiveSnapshotId();
            _activeSnapshots.Remove(oldest);
            evicted = oldest;
        }

        return evicted;
    }

    /// <summary>
    /// Linear scan using the wrapping order. It returns 0 only if the dictionary is empty, which
    /// eviction never reaches because it runs only while the count exceeds a positive limit.
    /// </summary>
    private uint FindOldestActiveSnapshotId()
    {
        var foundAny = false;
        uint oldest = 0;
        foreach (var snapshotId in _activeSnapshots.Keys)
        {
            if (!foundAny || IsNewerSnapshotId(oldest, snapshotId))
            {
                oldest = snapshotId;
                foundAny = true;
            }
        }

        return oldest;
    }

    private void DropCompletedOrStaleSnapshots()
    {
        if (!_hasCompletedSnapshot)
            return;

        List<uint>? staleIds = null;
        foreach (var snapshotId in _activeSnapshots.Keys)
        {
            if (!IsNewerSnapshotId(snapshotId, _latestCompletedSnapshotId))
                (staleIds ??= new List<uint>()).Add(snapshotId);
        }

        if (staleIds is null)
            return;

        foreach (var snapshotId in staleIds)
            _activeSnapshots.Remove(snapshotId);
    }

    /// <summary>
    /// Fixed array of slots sized by ChunkCount; _receivedCount counts distinct filled slots, so
    /// IsComplete turns true once every index has arrived.
    /// </summary>
    private sealed class ChunkBuffer
    {
        private readonly byte[][] _chunks;
        private int _receivedCount;

        public ChunkBuffer(int chunkCount)
        {
            ChunkCount = chunkCount;
            _chunks = new byte[chunkCount][];
        }

        public int ChunkCount { get; }
        public bool IsComplete => _receivedCount == ChunkCount;

        public void Store(int index, byte[] payload)
        {
            if (_chunks[index] is null)
                _receivedCount++;

            _chunks[index] = payload;
        }

        /// <summary>
        /// The first pass sums lengths to size the result, and the second copies each piece at its
        /// running offset; Push calls this only after IsComplete.
        /// </summary>
        public byte[] Concat()
        {
            var totalBytes = 0;
            for (var i = 0; i < _chunks.Length; i++)
                totalBytes += RequireChunk(i).Length;

            var combined = new byte[totalBytes];
            var offset = 0;
            for (var i = 0; i < _chunks.Length; i++)
            {
                var chunk = RequireChunk(i);
                Buffer.BlockCopy(chunk, 0, combined, offset, chunk.Length);
                offset += chunk.Length;
            }

            return combined;
        }

        private byte[] RequireChunk(int index)
            => _chunks[index] ?? throw new InvalidOperationException($"Missing snapshot chunk {index}");
    }
}
