/*
 * Turns a packet into bytes ready to send, checking the encoded size against the per-type budget
 * from the packet descriptor catalog. Prepare returns either the data with the descriptor's
 * delivery mode and a success result, or a failure result explaining why encoding or the size
 * check failed. BudgetOverrides lists the catalog budgets that differ from 65536 bytes, and
 * ValidateBudgets checks those entries for undefined ids and out-of-range sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ButlersMansion.Network.Protocol;

public static class PacketSendPolicy
{
    public const int VoiceFrameMaxPacketBytes = 2048;
    /// <summary>
    /// Per-type budget overrides derived from <see cref="PacketDescriptorCatalog"/>.
    /// Every descriptor whose <see cref="PacketDescriptor.MaxBytes"/> differs from
    /// the <c>ReliableControl</c> default (64 KiB) is included here, so the catalog
    /// remains the single source of truth for all per-type budgets.
    /// </summary>
    public static IReadOnlyDictionary<PacketId, int> BudgetOverrides => BudgetOverridesById;

    /// <summary>
    /// Built once when the class is first used; for example a descriptor with MaxBytes 2048 is
    /// included, while one with 65536 is left out.
    /// </summary>
    private static readonly Dictionary<PacketId, int> BudgetOverridesById =
        PacketDescriptorCatalog.All
            .Where(d => d.MaxBytes != 65536)
            .ToDictionary(d => d.Id, d => d.MaxBytes);

    public static PacketSendPreparation Prepare(IPacket packet)
    {
        var descriptor = PacketDescriptorCatalog.Resolve(packet);
        var maxBytes = descriptor.MaxBytes;

        byte[] data;
        // Encoding exceptions do not propagate; they become an EncodeFailed result with an encoded
        // size of 0.
        try
        {
            data = PacketCodec.Encode(packet);
        }
        catch (Exception exception)
        {
            return PacketSendPreparation.Failure(PacketSendResult.Failure(
                packet,
                descriptor.Flag,
                0,
                maxBytes,
                PacketSendFailureReason.EncodeFailed,
                exception.Message));
        }

        // The limit is inclusive: with maxBytes 2048, a 2048-byte encoding passes and a 2049-byte
        // one fails as Oversized.
        if (data.Length > maxBytes)
        {
            return PacketSendPreparation.Failure(PacketSendResult.Failure(
                packet,
                descriptor.Flag,
                data.Length,
                maxBytes,
                PacketSendFailureReason.Oversized,
                $"encoded packet is {data.Length} bytes, max is {maxBytes} bytes"));
        }

        return new PacketSendPreparation(
            data,
            descriptor.Flag.ToTransportDeliveryMode(),
            PacketSendResult.Success(packet, descriptor.Flag, data.Length, maxBytes));
    }

    public static int GetMaxBytes(PacketId packetId) =>
        PacketDescriptorCatalog.GetMaxBytes(packetId);

    public static PacketSendBudgetValidation ValidateBudgets()
    {
        var overrides = BudgetOverrides;

        // Enum.IsDefined flags ids that are numeric values without a named PacketId member.
        var undefinedTypes = overrides.Keys
            .Where(id => !Enum.IsDefined(typeof(PacketId), id))
            .ToArray();

        // Valid budgets lie in 1..65536; a failing entry is reported as "id=value", for example a
        // budget of 0 for an id.
        var invalidBudgets = overrides
            .Where(kv => kv.Value <= 0 || kv.Value > 65536)
            .Select(kv => $"{kv.Key}={kv.Value}")
            .ToArray();

        return new PacketSendBudgetValidation(undefinedTypes, invalidBudgets);
    }
}
