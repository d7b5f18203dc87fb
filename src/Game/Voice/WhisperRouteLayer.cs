/*
 * Merges route and whisper voice settings: gain is summed, then clamped to the floor and to 0 dB,
 * and cutoffs merge so the narrower filter wins.
 */
using System;

namespace ButlersMansion.Game.Voice;

public static class WhisperRouteLayer
{
    public static sbyte ApplyGain(sbyte baselineGainDb, sbyte gainOffsetDb, sbyte floorGainDb)
    {
        var result = baselineGainDb + gainOffsetDb;
        if (result < floorGainDb)
            result = floorGainDb;
        if (result > 0)
            result = 0;
        return (sbyte)result;
    }

    public static ushort CombineLowPassCutoff(ushort routeCutoff, ushort whisperCutoff)
    {
        // Zero means no low-pass here, so the other cutoff is kept; 0 and 4000 give 4000.
        if (routeCutoff == 0)
            return whisperCutoff;
        if (whisperCutoff == 0)
            return routeCutoff;
        return Math.Min(routeCutoff, whisperCutoff);
    }

    public static ushort CombineHighPassCutoff(ushort routeCutoff, ushort whisperCutoff) =>
        Math.Max(routeCutoff, whisperCutoff);
}
