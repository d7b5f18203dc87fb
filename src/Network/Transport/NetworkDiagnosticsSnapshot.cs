/*
 * Defines two immutable value records for the network transport: a snapshot of traffic and peer
 * counters, whose ping and loss fields are nullable, and the outcome of a raw send, with factory
 * methods that build success or failure outcomes.
 */
using Godot;

namespace ButlersMansion.Network.Transport;

/// <summary>
/// Diagnostic counters of the network transport.
/// </summary>
public readonly record struct NetworkDiagnosticsSnapshot(
    bool IsActive,
    bool IsServer,
    int ConnectedPeers,
    long IncomingBytes,
    long OutgoingBytes,
    int? PingMs,
    int? MinPingMs,
    int? MaxPingMs,
    double? PacketLossPercent,
    double? PacketThrottlePercent);

/// <summary>
/// Structured result of a low-level byte/channel send.
/// </summary>
public readonly record struct RawSendResult(
    RawSendFailureReason FailureReason,
    Godot.Error TransportError,
    string Message,
    int AttemptedPeers,
    int SuccessfulPeers)
{
    /// <summary>
    /// Success is judged by the failure reason alone, so a result whose successful peer count is
    /// zero still succeeds.
    /// </summary>
    public bool Succeeded => FailureReason == RawSendFailureReason.None;

    /// <summary>
    /// Fills in Godot's Ok error and an empty message.
    /// </summary>
    public static RawSendResult Success(int attemptedPeers, int successfulPeers)
        => new(RawSendFailureReason.None, Godot.Error.Ok, string.Empty, attemptedPeers, successfulPeers);

    /// <summary>
    /// Peer counts default to zero when the caller omits them.
    /// </summary>
    public static RawSendResult Failure(
        RawSendFailureReason reason,
        Godot.Error transportError,
        string message,
        int attemptedPeers = 0,
        int successfulPeers = 0)
        => new(reason, transportError, message, attemptedPeers, successfulPeers);
}
