/*
 * Holds the fixed set of known capability names and helpers that make names canonical by trimming
 * and lowercasing them, so callers can compare with ordinal equality.
 */
using System;
using System.Linq;

namespace ButlersMansion.Game.Items;

public static class ItemCapabilities
{
    public const string Broom = "broom";
    public const string Basket = "basket";
    public const string Flashlight = "flashlight";
    public const string Book = "book";

    public static readonly string[] All =
    {
        Broom,
        Basket,
        Flashlight,
        Book,
    };

    /// <summary>
    /// The four names joined with commas; it is built only from constants, so it is itself a
    /// compile-time constant.
    /// </summary>
    public const string InspectorHint = Broom + "," + Basket + "," + Flashlight + "," + Book;

    public static string? Normalize(string? capability)
    {
        return string.IsNullOrWhiteSpace(capability)
            ? null
            : capability.Trim().ToLowerInvariant();
    }

    public static string[] NormalizeMany(System.Collections.Generic.IEnumerable<string> capabilities)
    {
        // Null or blank inputs drop out, and duplicates are removed after normalizing, so ["
        // Book", "book", ""] yields ["book"].
        return capabilities
            .Select(Normalize)
            .Where(capability => capability is not null)
            .Select(capability => capability!)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    public static bool IsKnown(string? capability)
    {
        string? normalized = Normalize(capability);
        return normalized is not null && All.Contains(normalized, StringComparer.Ordinal);
    }
}
