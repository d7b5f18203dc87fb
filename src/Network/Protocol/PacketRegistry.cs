/*
 * Exposes packet type lookup and validation by delegating to PacketDescriptorCatalog. Validate
 * turns the catalog's five-category result into a four-category PacketRegistryValidation by
 * folding invalid descriptors into the mismatched-metadata list.
 */
using System;
using MessagePack;
using System.Linq;
using System.Collections.Generic;
using MessagePack.Formatters;

namespace ButlersMansion.Network.Protocol
{
    public readonly record struct PacketDescriptorValidation(
        PacketId[] MissingIds,
        string[] InvalidTypes,
        string[] MismatchedMetadata,
        string[] DuplicateTypes,
        string[] InvalidDescriptors)
    {
        /// <summary>
        /// Valid only when every one of the five problem arrays is empty.
        /// </summary>
        public bool IsValid =>
            MissingIds.Length == 0
            && InvalidTypes.Length == 0
            && MismatchedMetadata.Length == 0
            && DuplicateTypes.Length == 0
            && InvalidDescriptors.Length == 0;
    }

    public static class PacketRegistry
    {
        /// <summary>
        /// Gets the concrete type associated with a PacketId.
        /// </summary>
        public static Type Resolve(PacketId id) => PacketDescriptorCatalog.Resolve(id).Type;

        /// <summary>
        /// Validates that all packets have valid types and unique Ids.
        /// </summary>
        public static PacketRegistryValidation Validate()
        {
            PacketDescriptorValidation validation = PacketDescriptorCatalog.Validate();
            // Copies mismatched metadata first and appends invalid descriptors after it, so two
            // mismatches and one invalid descriptor yield three entries, with the descriptor last.
            List<string> mismatchedMetadata = new List<string>(validation.MismatchedMetadata);
            mismatchedMetadata.AddRange(validation.InvalidDescriptors);

            return new PacketRegistryValidation(
                validation.MissingIds,
                validation.InvalidTypes,
                mismatchedMetadata.ToArray(),
                validation.DuplicateTypes);
        }
    }
}
