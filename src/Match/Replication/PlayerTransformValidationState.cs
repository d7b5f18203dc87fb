/*
 * Tracks one player's last accepted transform and throttles corrections and reject logging for it.
 * MarkAccepted records a client packet's sequence, tick and entry; MarkServerForced records an
 * entry without touching the sequence. Both reset the rejection count. The two Should methods use
 * separate tick cooldowns.
 */
using Godot;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Match.Replication;

public sealed class PlayerTransformValidationState
{
    public bool HasAcceptedTransform { get; private set; }
    public bool HasAcceptedSequence { get; private set; }
    public uint LastAcceptedSequence { get; private set; }
    public ulong LastAcceptedServerTick { get; private set; }
    public TransformEntry LastAcceptedEntry { get; private set; } = new();
    public int RejectedPacketCount { get; private set; }

    public Vector3 LastAcceptedPosition =>
        new Vector3(
            LastAcceptedEntry.X,
            LastAcceptedEntry.Y,
            LastAcceptedEntry.Z);

    private const ulong CorrectionCooldownTicks = 15UL;
    private const ulong RejectLogCooldownTicks = 30UL;

    private ulong _lastCorrectionTick;
    private ulong _lastRejectLogTick;
    private bool _hasCorrectionTick;
    private bool _hasRejectLogTick;

    public void MarkAccepted(uint sequence, ulong serverTick, TransformEntry entry)
    {
        HasAcceptedTransform = true;
        HasAcceptedSequence = true;
        LastAcceptedSequence = sequence;
        LastAcceptedServerTick = serverTick;
        LastAcceptedEntry = PlayerTransformValidator.CloneEntry(entry);
        RejectedPacketCount = 0;
    }

    /// <summary>
    /// Sequence fields stay unchanged, so later client packets are still ordered against the last
    /// client sequence.
    /// </summary>
    public void MarkServerForced(ulong serverTick, TransformEntry entry)
    {
        HasAcceptedTransform = true;
        LastAcceptedServerTick = serverTick;
        LastAcceptedEntry = PlayerTransformValidator.CloneEntry(entry);
        RejectedPacketCount = 0;
    }

    public bool ShouldSendCorrection(ulong serverTick)
    {
        // The first call always returns true. If serverTick is below the last recorded tick, the
        // unsigned subtraction wraps to a large value, so it also returns true.
        if (_hasCorrectionTick && serverTick - _lastCorrectionTick < CorrectionCooldownTicks)
        {
            return false;
        }

        _lastCorrectionTick = serverTick;
        _hasCorrectionTick = true;
        return true;
    }

    public bool ShouldLogReject(ulong serverTick)
    {
        // Counted on every call, including calls where logging is suppressed.
        RejectedPacketCount++;

        if (_hasRejectLogTick && serverTick - _lastRejectLogTick < RejectLogCooldownTicks)
        {
            return false;
        }

        _lastRejectLogTick = serverTick;
        _hasRejectLogTick = true;
        return true;
    }
}
