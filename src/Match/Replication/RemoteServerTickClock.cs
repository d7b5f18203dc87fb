/*
 * Converts packet server ticks into client-clock milliseconds using a smoothed estimate of the
 * offset between the two clocks. Reset clears all state, so the next packet re-seeds the offset.
 */
namespace ButlersMansion.Match.Replication;

using System;
using ButlersMansion.Network.Tick;

/// <summary>
/// Approximates linear server-tick time on the receiving client from independently delayed packets.
/// </summary>
public sealed class RemoteServerTickClock
{
    public const double OffsetSmoothing = 0.1;

    public static readonly double TickDurationMs = 1000.0 / NetworkTickService.TickRate;

    private bool _hasOffset;
    private double _serverToClientOffsetMs;
    private bool _hasMappedTick;
    private ulong _lastMappedServerTick;
    private ulong _lastMappedClientTimeMs;

    /// <summary>
    /// Maps a packet's server tick onto the client's monotonic ms clock.
    /// </summary>
    public ulong MapToClientTime(ulong serverTick, ulong arrivalMs)
    {
        // Arrival time minus the tick's nominal server time. It includes network delay, so it
        // varies from packet to packet.
        var observedOffset = arrivalMs - ServerTickToMs(serverTick);
        if (!_hasOffset)
        {
            _serverToClientOffsetMs = observedOffset;
            _hasOffset = true;
        }
        else
        {
            // Moves the estimate 10% toward each observation, which damps jitter. For example, an
            // offset of 50 and an observation of 60 give 51.
            _serverToClientOffsetMs += (observedOffset - _serverToClientOffsetMs)
                * OffsetSmoothing;
        }

        var candidate = ToClientTime(serverTick);
        // A newer tick must map strictly later than the last mapped time, so a tie or regression
        // is pushed one ms past it.
        if (_hasMappedTick && serverTick > _lastMappedServerTick
            && candidate <= _lastMappedClientTimeMs)
        {
            candidate = _lastMappedClientTimeMs + 1;
        }

        // Older, out-of-order ticks are still mapped but never move the recorded latest tick.
        if (!_hasMappedTick || serverTick >= _lastMappedServerTick)
        {
            _hasMappedTick = true;
            _lastMappedServerTick = serverTick;
            _lastMappedClientTimeMs = candidate;
        }

        return candidate;
    }

    public void Reset()
    {
        _hasOffset = false;
        _serverToClientOffsetMs = 0;
        _hasMappedTick = false;
        _lastMappedServerTick = 0;
        _lastMappedClientTimeMs = 0;
    }

    private ulong ToClientTime(ulong serverTick)
    {
        return ClampToMs(ServerTickToMs(serverTick) + _serverToClientOffsetMs);
    }

    private static double ServerTickToMs(ulong serverTick)
    {
        return serverTick * TickDurationMs;
    }

    private static ulong ClampToMs(double value)
    {
        // NaN, infinity and non-positive values give 0, and values past the ulong range saturate.
        // Everything else rounds half away from zero.
        if (!double.IsFinite(value) || value <= 0)
        {
            return 0;
        }

        if (value >= ulong.MaxValue)
        {
            return ulong.MaxValue;
        }

        return (ulong)Math.Round(value, MidpointRounding.AwayFromZero);
    }
}
