/*
 * Converts a positive body id to an object id of the form "body:" plus invariant digits, and back.
 * ForBody returns an empty string for ids of zero or less, which TryParse also rejects.
 */
using System;
using System.Globalization;

namespace ButlersMansion.Game.World.Bodies
{
    /// <summary>
    /// Builds and parses interaction object ids that address a body by its
    /// owning body id.
    /// </summary>
    public static class BodyInteractionIds
    {
        public const string Prefix = "body:";

        public static string ForBody(int bodyId)
        {
            if (bodyId <= 0) return string.Empty;
            return Prefix + bodyId.ToString(CultureInfo.InvariantCulture);
        }

        public static bool TryParse(string objectId, out int bodyId)
        {
            bodyId = 0;
            if (string.IsNullOrWhiteSpace(objectId)) return false;
            if (!objectId.StartsWith(Prefix, StringComparison.Ordinal)) return false;

            var digits = objectId[Prefix.Length..];
            // NumberStyles.None accepts digits only, so "body:+5", "body: 5" and values that
            // overflow int fail; "body:0" parses but fails the positive check.
            return int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out bodyId)
                && bodyId > 0;
        }
    }
}
