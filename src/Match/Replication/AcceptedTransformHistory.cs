/*
 * Keeps accepted transform entries in ascending sequence order, bounded to a fixed capacity, for
 * later lookup by sequence number. Add replaces an entry with the same sequence or inserts it
 * before the first newer one, then drops the oldest entries beyond capacity. TryGet searches from
 * the newest end. Entries pass through PlayerTransformValidator.CloneEntry both when stored and
 * when returned.
 */
using System;
using System.Collections.Generic;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Match.Replication;

/// <summary>
/// Bounded retention for transform payloads already decoded and accepted over
/// ordered UpdateUnreliable. No receive timestamp is represented here.
/// </summary>
public sealed class AcceptedTransformHistory
{
    public const int DefaultMaxSamples = 128;

    private readonly int _maxSamples;
    private readonly List<AcceptedTransformSample> _samples = new();

    public AcceptedTransformHistory(int maxSamples = DefaultMaxSamples)
    {
        // Zero or negative capacities are clamped to 1, so at least one sample is always kept.
        _maxSamples = Math.Max(1, maxSamples);
    }

    public int Count => _samples.Count;

    public void Add(uint sequence, TransformEntry entry)
    {
        // Sequence 0 is never stored, so TryGet(0) finds nothing.
        if (sequence == 0) return;
        var sample = new AcceptedTransformSample(sequence, PlayerTransformValidator.CloneEntry(entry));
        for (int i = 0; i < _samples.Count; i++)
        {
            if (_samples[i].Sequence == sequence)
            {
                _samples[i] = sample;
                return;
            }

            // The sample goes in before the first stored sequence that is newer, which keeps the
            // list ascending; with 5 and 9 stored, adding 7 places it between them.
            if (IsNewerSequence(_samples[i].Sequence, sequence))
            {
                _samples.Insert(i, sample);
                // When the list is full, an incoming sample older than everything stored lands at
                // index 0 and is trimmed at once; with capacity 2 holding 5 and 9, adding 3 leaves
                // 5 and 9.
                TrimOldest();
                return;
            }
        }

        _samples.Add(sample);
        TrimOldest();
    }

    public bool TryGet(uint sequence, out TransformEntry entry)
    {
        for (int i = _samples.Count - 1; i >= 0; i--)
        {
            if (_samples[i].Sequence == sequence)
            {
                entry = PlayerTransformValidator.CloneEntry(_samples[i].Entry);
                return true;
            }
        }
        entry = new TransformEntry();
        return false;
    }

    public void Clear() => _samples.Clear();

    private void TrimOldest()
    {
        while (_samples.Count > _maxSamples)
        {
            _samples.RemoveAt(0);
        }
    }

    /// <summary>
    /// Comparing through a signed difference handles wraparound; with candidate 1 and previous
    /// 0xFFFFFFFF, the difference is 2, so 1 counts as newer.
    /// </summary>
    private static bool IsNewerSequence(uint candidate, uint previous)
        => candidate != previous && unchecked((int)(candidate - previous)) > 0;

    private readonly record struct AcceptedTransformSample(uint Sequence, TransformEntry Entry);
}
