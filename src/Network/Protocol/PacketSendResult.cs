/*
 * Records what happened when a packet was prepared and sent: the packet's id and runtime type
 * name, flag, byte size against its limit, destination, how many recipients were tried and
 * reached, and why it failed. Success and Failure build the first value from the packet.
 * WithDestination, WithTransportFailure and WithTransportSuccess then return copies with more
 * fields filled in. PacketSendPreparation pairs this result with serialized bytes and a delivery
 * mode. PacketSendBudgetValidation lists the ids and budget strings that did not pass a check.
 */
using System;
using Godot;

namespace ButlersMansion.Network.Protocol;

public readonly record struct PacketSendPreparation(
    byte[] Data,
    Network.Transport.TransportDeliveryMode DeliveryMode,
    PacketSendResult Result)
{
    public bool Succeeded => Result.Succeeded;

    public static PacketSendPreparation Failure(PacketSendResult result)
    {
        // A failed preparation carries no bytes, and its Reliable mode means nothing, so check
        // Succeeded before using Data or DeliveryMode.
        return new PacketSendPreparation(Array.Empty<byte>(), Network.Transport.TransportDeliveryMode.Reliable, result);
    }
}

public readonly record struct PacketSendBudgetValidation(
    PacketId[] InvalidIds,
    string[] InvalidBudgets)
{
    /// <summary>
    /// Valid only when both lists are empty; one bad id or one bad budget string makes it invalid.
    /// </summary>
    public bool IsValid => InvalidIds.Length == 0 && InvalidBudgets.Length == 0;
}

public readonly record struct PacketSendResult(
    PacketId PacketId,
    string PacketType,
    PacketFlag Flag,
    int SizeBytes,
    int MaxBytes,
    string Destination,
    int AttemptedRecipients,
    int SuccessfulRecipients,
    PacketSendFailureReason FailureReason,
    Error TransportError,
    string Detail)
{
    /// <summary>
    /// Success depends on FailureReason alone; TransportError and the recipient counts are not
    /// consulted.
    /// </summary>
    public bool Succeeded => FailureReason == PacketSendFailureReason.None;

    public static PacketSendResult Success(IPacket packet, PacketFlag flag, int sizeBytes, int maxBytes)
    {
        // Destination, the recipient counts and Detail start empty or zero; WithDestination and
        // the transport methods fill them in.
        return new PacketSendResult(
            packet.Id,
            packet.GetType().Name,
            flag,
            sizeBytes,
            maxBytes,
            string.Empty,
            0,
            0,
            PacketSendFailureReason.None,
            Error.Ok,
            string.Empty);
    }

    public static PacketSendResult Failure(
        IPacket packet,
        PacketFlag flag,
        int sizeBytes,
        int maxBytes,
        PacketSendFailureReason reason,
        string detail)
    {
        // TransportError stays Ok here, and only WithTransportFailure sets it, so a failed result
        // can still report Ok.
        return new PacketSendResult(
            packet.Id,
            packet.GetType().Name,
            flag,
            sizeBytes,
            maxBytes,
            string.Empty,
            0,
            0,
            reason,
            Error.Ok,
            detail);
    }

    public PacketSendResult WithDestination(string destination)
    {
        return this with { Destination = destination };
    }

    public PacketSendResult WithTransportFailure(
        PacketSendFailureReason reason,
        Error transportError,
        string detail,
        int attemptedRecipients,
        int successfulRecipients)
    {
        // The with expression copies this value, so packet id, type, flag, sizes and destination
        // are kept as they were.
        return this with
        {
            AttemptedRecipients = attemptedRecipients,
            SuccessfulRecipients = successfulRecipients,
            FailureReason = reason,
            TransportError = transportError,
            Detail = detail
        };
    }

    public PacketSendResult WithTransportSuccess(int attemptedRecipients, int successfulRecipients)
    {
        // FailureReason is not reset, so a failed result stays failed. With 3 attempted and 2
        // successful, Succeeded is still true if the reason was None.
        return this with
        {
            AttemptedRecipients = attemptedRecipients,
            SuccessfulRecipients = successfulRecipients
        };
    }
}
