/*
 * Buffers incoming Opus packets by sequence number, releases them in order once a jitter delay has
 * passed, and decodes each into float samples with that packet's gain and optional one-pole
 * low-pass applied. Enqueue fills a sorted pending map and sets the next expected sequence.
 * Process, called repeatedly with the current time, drains the map in order, concealing short gaps
 * and skipping long ones. TryReadSample then pulls the output one sample at a time. The pending
 * map, the next sequence, the sample queue and the filter's last output are shared by all three.
 */
using System;
using System.Collections.Generic;
using Concentus;

namespace ButlersMansion.Game.Voice.Playback;

/// <summary>
/// Turns Opus packets from remote clients into a continuous mono sample stream.
/// Decode is PLC-aware: missing packets become Opus packet-loss concealment.
/// </summary>
public sealed class RemoteVoiceStream
{
    private const int MaxPendingPackets = 32;
    /// <summary>
    /// Caps the output queue: Process stops decoding at this size, and Decode discards the oldest
    /// samples beyond it.
    /// </summary>
    private const int MaxDecodedSamples = 16000;
    private const int MaxDecodeFramesPerProcess = 6;

    private readonly IOpusDecoder _decoder;
    private bool _initialized;
    private bool _playoutStarted;
    private uint _nextSequence;
    private ulong _firstArrivalMs;
    private float _lowPassAlpha;
    private float _lowPassPrev;
    /// <summary>
    /// Sorted so the first key is always the lowest pending sequence.
    /// </summary>
    private readonly SortedDictionary<uint, PendingPacket> _pendingPackets = new SortedDictionary<uint, PendingPacket>();
    private readonly Queue<float> _decodedSamples = new Queue<float>();
    private readonly short[] _decodedPcm = new short[VoiceConstants.FrameSize];
    private float _currentGainLinear = 1f;
    private readonly Action<VoiceDropReason>? _dropSink;

    /// <summary>
    /// The optional drop sink is told about every packet or frame this stream drops.
    /// </summary>
    public RemoteVoiceStream(Action<VoiceDropReason>? dropSink = null)
    {
        _decoder = OpusCodecFactory.CreateDecoder(VoiceConstants.SampleRate, VoiceConstants.Channels);
        _dropSink = dropSink;
    }

    public void Enqueue(uint sequence, byte[] payload, sbyte gainDb, ushort lowPassCutoffHz, ulong arrivalMs)
    {
        if (payload.Length == 0 || payload.Length > VoiceConstants.MaxOpusPacketBytes)
        {
            _dropSink?.Invoke(VoiceDropReason.ListenerInvalidPayload);
            return;
        }

        // The first accepted packet fixes the starting sequence and the time the initial jitter
        // delay is measured from.
        if (!_initialized)
        {
            _initialized = true;
            _nextSequence = sequence;
            _firstArrivalMs = arrivalMs;
        }
        else if (!_playoutStarted && sequence < _nextSequence)
        {
            // Before playout an earlier packet moves the start back, so out-of-order arrivals
            // during buffering are not lost.
            _nextSequence = sequence;
        }
        else if (_playoutStarted && sequence < _nextSequence)
        {
            // After playout starts, anything below the next sequence has already been played or
            // concealed.
            _dropSink?.Invoke(VoiceDropReason.ListenerLatePacket);
            return;
        }

        // A duplicate sequence keeps the first copy.
        if (_pendingPackets.ContainsKey(sequence))
            return;

        _pendingPackets[sequence] = new PendingPacket(payload, gainDb, lowPassCutoffHz, arrivalMs);

        while (_pendingPackets.Count > MaxPendingPackets)
        {
            uint oldest = FirstPendingSequence();
            _pendingPackets.Remove(oldest);
            _dropSink?.Invoke(VoiceDropReason.ListenerQueueOverflow);
            // If the dropped packet was the buffered start, the start moves to the new lowest so
            // Process does not conceal a packet that was discarded.
            if (!_playoutStarted && oldest == _nextSequence && _pendingPackets.Count > 0)
                _nextSequence = FirstPendingSequence();
        }
    }

    public void Process(ulong nowMs, uint jitterDelayMs)
    {
        if (!_initialized || _pendingPackets.Count == 0)
            return;

        if (!_playoutStarted)
        {
            // Example: first arrival at 1000 ms and a 60 ms delay means nothing plays until nowMs
            // reaches 1060.
            if (nowMs - _firstArrivalMs < jitterDelayMs)
                return;
            _playoutStarted = true;
        }

        int frames = MaxDecodeFramesPerProcess;
        while (frames-- > 0 && (_pendingPackets.Count > 0 && _decodedSamples.Count < MaxDecodedSamples))
        {
            if (_pendingPackets.TryGetValue(_nextSequence, out PendingPacket packet))
            {
                _pendingPackets.Remove(_nextSequence);
                _currentGainLinear = DbToLinear(packet.GainDb);
                _lowPassAlpha = ComputeLowPassAlpha(packet.LowPassCutoffHz);
                Decode(packet.Payload.AsSpan());
                _nextSequence++;
                continue;
            }

            uint first = FirstPendingSequence();
            // Entries below the next sequence are removed without decoding.
            if (first < _nextSequence)
            {
                _pendingPackets.Remove(first);
                continue;
            }

            PendingPacket waiting = _pendingPackets[first];
            // The lowest waiting packet must itself be held for the jitter delay, giving the
            // missing one time to arrive.
            if (nowMs - waiting.ArrivalMs < jitterDelayMs)
                break;

            // Example: next 10 and lowest pending 17 gives a gap of 7, so playback jumps to 17.
            // With lowest 13 the gap is 3, so frames 10, 11 and 12 are concealed, one per loop
            // pass.
            if (first - _nextSequence > 5u)
            {
                _nextSequence = first;
                _dropSink?.Invoke(VoiceDropReason.ListenerGapSkip);
            }
            else
            {
                // In the PLC path:
                Decode(ReadOnlySpan<byte>.Empty);
                _nextSequence++;
            }
        }
    }

    public bool TryReadSample(out float sample)
    {
        return _decodedSamples.TryDequeue(out sample);
    }

    private void Decode(ReadOnlySpan<byte> payload)
    {
        int count;
        try
        {
            // An empty payload asks the decoder for concealment, which reuses the previous
            // packet's gain and filter.
            count = _decoder.Decode(payload, _decodedPcm.AsSpan(), VoiceConstants.FrameSize, false);
        }
        catch
        {
            _dropSink?.Invoke(VoiceDropReason.ListenerDecoderException);
            return;
        }

        count = Math.Clamp(count, 0, VoiceConstants.FrameSize);
        // Example: -6 dB gives about 0.501, so a PCM value of 16384 becomes about 0.25.
        float scale = _currentGainLinear / 32768f;
        float alpha = _lowPassAlpha;

        if (alpha <= 0f)
        {
            for (int i = 0; i < count; i++)
                _decodedSamples.Enqueue(_decodedPcm[i] * scale);
        }
        else
        {
            float prev = _lowPassPrev;
            for (int i = 0; i < count; i++)
            {
                float sample = _decodedPcm[i] * scale;
                // One-pole smoothing, carried across frames through _lowPassPrev.
                prev = alpha * sample + (1f - alpha) * prev;
                _decodedSamples.Enqueue(prev);
            }
            _lowPassPrev = prev;
        }

        while (_decodedSamples.Count > MaxDecodedSamples)
            _decodedSamples.Dequeue();
    }

    private uint FirstPendingSequence()
    {
        foreach (uint sequence in _pendingPackets.Keys)
            return sequence;
        // Returns the next sequence when nothing is pending.
        return _nextSequence;
    }

    private static float DbToLinear(sbyte db)
    {
        return MathF.Pow(10f, db / 20f);
    }

    private static float ComputeLowPassAlpha(ushort cutoffHz)
    {
        // A cutoff of zero turns the filter off, which sends Decode down its unfiltered path.
        if (cutoffHz <= 0)
            return 0f;

        float rc = 1f / (MathF.Tau * cutoffHz);
        float dt = 1f / VoiceConstants.SampleRate;
        // The result is always between 0 and 1 and rises toward 1 as the cutoff rises, letting
        // more high frequencies through.
        return dt / (rc + dt);
    }

    private readonly record struct PendingPacket(byte[] Payload, sbyte GainDb, ushort LowPassCutoffHz, ulong ArrivalMs);
}
