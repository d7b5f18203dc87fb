/*
 * Screens a received byte array before it is decoded. The first byte is read as the packet id and
 * looked up in PacketDescriptorCatalog, then the descriptor's allowed direction and byte cap are
 * checked. The outcome is a PacketReceiveValidationResult that holds either success with the
 * resolved descriptor, or the first failure found together with the sizes and a text detail.
 */
namespace ButlersMansion.Network.Protocol;

/// <summary>
/// A success carries the descriptor's own MaxBytes and an empty Detail. A failure carries the limit
/// that applied at the failing step: 1 for an empty packet, 0 for an unknown id, or otherwise the
/// descriptor's cap.
/// </summary>
public readonly record struct PacketReceiveValidationResult(
    bool Succeeded,
    PacketReceiveFailureReason FailureReason,
    PacketId? PacketId,
    PacketDescriptor? Descriptor,
    int SizeBytes,
    int MaxBytes,
    PacketDirection ExpectedDirection,
    string Detail)
{
    public static PacketReceiveValidationResult Success(
        PacketId packetId,
        PacketDescriptor descriptor,
        int sizeBytes,
        PacketDirection expectedDirection)
    {
        return new PacketReceiveValidationResult(
            true,
            PacketReceiveFailureReason.None,
            packetId,
            descriptor,
            sizeBytes,
            descriptor.MaxBytes,
            expectedDirection,
            string.Empty);
    }

    public static PacketReceiveValidationResult Failure(
        PacketReceiveFailureReason reason,
        PacketId? packetId,
        PacketDescriptor? descriptor,
        int sizeBytes,
        int maxBytes,
        PacketDirection expectedDirection,
        string detail)
    {
        return new PacketReceiveValidationResult(
            false,
            reason,
            packetId,
            descriptor,
            sizeBytes,
            maxBytes,
            expectedDirection,
            detail);
    }
}

public static class PacketInboundPolicy
{
    /// <summary>
    /// The checks run in a fixed order (empty, unknown id, direction, size) and the first one that
    /// fails is returned; a null array throws NullReferenceException at data.Length.
    /// </summary>
    public static PacketReceiveValidationResult Validate(byte[] data, PacketDirection expectedDirection)
    {
        if (data.Length < sizeof(byte))
        {
            return PacketReceiveValidationResult.Failure(
                PacketReceiveFailureReason.Empty,
                null,
                null,
                data.Length,
                sizeof(byte),
                expectedDirection,
                "empty packet");
        }

        // Any byte from 0 to 255 casts to PacketId without error, even one the enum does not
        // define, so the catalog lookup below is what rejects unknown values.
        var packetId = (PacketId)data[0];

        if (!PacketDescriptorCatalog.TryResolve(packetId, out var descriptor))
        {
            return PacketReceiveValidationResult.Failure(
                PacketReceiveFailureReason.UnknownPacketId,
                packetId,
                null,
                data.Length,
                0,
                expectedDirection,
                $"unknown packet id {packetId}");
        }

        if (!descriptor.Allows(expectedDirection))
        {
            return PacketReceiveValidationResult.Failure(
                PacketReceiveFailureReason.WrongDirection,
                packetId,
                descriptor,
                data.Length,
                descriptor.MaxBytes,
                expectedDirection,
                $"packet direction {descriptor.Direction} does not allow {expectedDirection}");
        }

        // The length includes the id byte; for example, a 2100-byte VoiceFrame is rejected with
        // "packet is 2100 bytes, max is 2048 bytes", while exactly 2048 bytes passes.
        if (data.Length > descriptor.MaxBytes)
        {
            return PacketReceiveValidationResult.Failure(
                PacketReceiveFailureReason.Oversized,
                packetId,
                descriptor,
                data.Length,
                descriptor.MaxBytes,
                expectedDirection,
                $"packet is {data.Length} bytes, max is {descriptor.MaxBytes} bytes");
        }

        return PacketReceiveValidationResult.Success(packetId, descriptor, data.Length, expectedDirection);
    }
}
