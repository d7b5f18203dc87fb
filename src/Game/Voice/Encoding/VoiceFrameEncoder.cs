/*
 * Buffers mono 16-bit samples from any capture source, encodes each full frame with Opus and
 * queues the packets with a sequence number and loudness level. The push methods, Reset and Clear
 * share one lock, so a capture thread and the game thread can use the encoder together.
 * TryDequeueFrame reads the concurrent queue without that lock. Input overflow, encoder exceptions
 * and a full packet queue are reported to the optional drop sink instead of thrown.
 */
using System;
using System.Collections.Concurrent;
using Concentus;
using Concentus.Enums;

namespace ButlersMansion.Game.Voice.Encoding;

public sealed class VoiceFrameEncoder
{
    /// <summary>
    /// At most this many packets wait for the consumer; the oldest are discarded first.
    /// </summary>
    private const int MaxQueuedEncodedFrames = 12;

    private readonly IOpusEncoder _encoder;
    private readonly short[] _pendingPcm = new short[VoiceConstants.FrameSize * 4];
    private readonly short[] _framePcm = new short[VoiceConstants.FrameSize];
    private readonly byte[] _encodedScratch = new byte[VoiceConstants.MaxOpusPacketBytes];
    private readonly object _sync = new();
    private readonly ConcurrentQueue<EncodedVoiceFrame> _encodedFrames = new();
    private readonly Action<VoiceDropReason>? _dropSink;

    private int _pendingSampleCount;
    private uint _nextSequence;

    /// <summary>
    /// The optional drop sink is told each time input, a frame or a queued packet is dropped.
    /// </summary>
    public VoiceFrameEncoder(Action<VoiceDropReason>? dropSink = null)
    {
        _dropSink = dropSink;
        _encoder = OpusCodecFactory.CreateEncoder(
            VoiceConstants.SampleRate,
            VoiceConstants.Channels,
            OpusApplication.OPUS_APPLICATION_VOIP);

        // Speech settings: 24 kbps constrained VBR, medium complexity, and DTX so that silence
        // produces little or no data.
        _encoder.Bitrate = 24000;
        _encoder.Complexity = 5;
        _encoder.PacketLossPercent = 5;
        _encoder.UseVBR = true;
        _encoder.UseConstrainedVBR = true;
        _encoder.UseDTX = true;
    }

    public void Reset()
    {
        lock (_sync)
        {
            // Unlike Clear, this also resets the Opus encoder's internal state, so the next frame
            // is not predicted from old audio.
            _encoder.ResetState();
            _pendingSampleCount = 0;
            ClearEncodedQueue();
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            _pendingSampleCount = 0;
            ClearEncodedQueue();
        }
    }

    public void PushPcm16(ReadOnlySpan<short> samples)
    {
        lock (_sync)
        {
            for (var i = 0; i < samples.Length; i++)
                AppendSample(samples[i]);
        }
    }

    public void PushPcm16Bytes(ReadOnlySpan<byte> bytes)
    {
        lock (_sync)
        {
            // Bytes are read as little-endian pairs, and an odd trailing byte is ignored: 0x00,
            // 0xFF becomes 0xFF00, which is -256 as a short.
            var count = bytes.Length & ~1;
            for (var i = 0; i < count; i += 2)
            {
                var sample = (short)(bytes[i] | (bytes[i + 1] << 8));
                AppendSample(sample);
            }
        }
    }

    public void PushMonoFloat(float sample)
    {
        lock (_sync)
            AppendSample(FloatToPcm16(sample));
    }

    public bool TryDequeueFrame(out EncodedVoiceFrame frame)
        => _encodedFrames.TryDequeue(out frame);

    private void AppendSample(short sample)
    {
        // When the pending buffer is full, everything pending is thrown away along with this
        // sample, and one drop is reported.
        if (_pendingSampleCount >= _pendingPcm.Length)
        {
            _pendingSampleCount = 0;
            _dropSink?.Invoke(VoiceDropReason.EncoderInputOverflow);
            return;
        }

        _pendingPcm[_pendingSampleCount++] = sample;

        if (_pendingSampleCount < VoiceConstants.FrameSize)
            return;

        // A frame is encoded as soon as FrameSize samples are pending, and any leftovers are moved
        // to the front for the next frame.
        Array.Copy(_pendingPcm, 0, _framePcm, 0, VoiceConstants.FrameSize);
        EncodeFrame();

        var remaining = _pendingSampleCount - VoiceConstants.FrameSize;
        if (remaining > 0)
            Array.Copy(_pendingPcm, VoiceConstants.FrameSize, _pendingPcm, 0, remaining);

        _pendingSampleCount = remaining;
    }

    private void EncodeFrame()
    {
        int encodedLength;

        try
        {
            encodedLength = _encoder.Encode(
                _framePcm.AsSpan(0, VoiceConstants.FrameSize),
                VoiceConstants.FrameSize,
                _encodedScratch.AsSpan(),
                _encodedScratch.Length);
        }
        catch
        {
            // One bad frame must not kill voice capture.
            _dropSink?.Invoke(VoiceDropReason.EncoderException);
            return;
        }

        // An empty result is skipped silently and uses no sequence number.
        if (encodedLength <= 0)
            return;

        var packet = new byte[encodedLength];
        Buffer.BlockCopy(_encodedScratch, 0, packet, 0, encodedLength);

        // Sequence numbers count only enqueued packets, so gaps the consumer sees come from queue
        // trimming, not from frames that failed to encode.
        _encodedFrames.Enqueue(new EncodedVoiceFrame(_nextSequence++, packet, MeasureLevel01(_framePcm)));

        while (_encodedFrames.Count > MaxQueuedEncodedFrames && _encodedFrames.TryDequeue(out _))
            _dropSink?.Invoke(VoiceDropReason.EncoderQueueOverflow);
    }

    /// <summary>
    /// Root-mean-square level of one frame relative to full scale, from 0 to 1; a full-scale sine
    /// reads about 0.71.
    /// </summary>
    private static float MeasureLevel01(short[] frame)
    {
        double sum = 0.0;
        for (var i = 0; i < frame.Length; i++)
            sum += (double)frame[i] * frame[i];

        return Math.Clamp((float)(Math.Sqrt(sum / frame.Length) / short.MaxValue), 0.0f, 1.0f);
    }

    private void ClearEncodedQueue()
    {
        while (_encodedFrames.TryDequeue(out _))
        {
        }
    }

    private static short FloatToPcm16(float sample)
    {
        sample = Math.Clamp(sample, -1.0f, 1.0f);
        // Scales by 32767 and truncates toward zero: 0.5 gives 16383, and -1 gives -32767 rather
        // than -32768.
        return (short)(sample * short.MaxValue);
    }
}
