/*
 * Reads ping and the local and remote connection quality of a Steam connection by reflecting into
 * a non-public sockets interface. TryRead first calls EnsureMetadata, which looks up the needed
 * types, property, method and fields once under a lock and keeps the outcome for later calls.
 * TryRead then invokes the quick-status method with a boxed status value and copies three of its
 * fields into a SteamConnectionStats. Every failure returns false with default stats, so callers
 * should read false as "no data this time".
 */
using System;
using System.Reflection;
using ButlersMansion.Core.Logging;
using Steamworks;
using Steamworks.Data;

namespace ButlersMansion.Network.Transport;

internal static class SteamConnectionStatusReader
{
    private static readonly object SyncRoot = new();
    // Cache: once lookup fails, never recheck — the fallback is already in effect and we must not
    // spam Log.Warn on every read.
    private static bool _metadataResolved;
    /// <summary>
    /// Only meaningful once _metadataResolved is true; both are written inside the lock, and it
    /// stays false on every failure path.
    /// </summary>
    private static bool _metadataAvailable;
    private static PropertyInfo? _internalProperty;      // static SteamNetworkingSockets.Internal
    private static MethodInfo? _getQuickStatusMethod;    // instance GetQuickConnectionStatus
    private static Type? _statusType;                    // Steamworks.Data.SteamNetworkingQuickConnectionStatus
    private static FieldInfo? _pingField;
    private static FieldInfo? _qualityLocalField;
    private static FieldInfo? _qualityRemoteField;

    public static bool TryRead(Connection connection, out SteamConnectionStats stats)
    {
        // Set first so that every false return below leaves zeroed stats.
        stats = default;
        if (!EnsureMetadata())
        {
            return false;
        }

        try
        {
            // Re-read Internal each call: it can be null transiently, and caching the instance
            // would NRE forever.
            object? internalInstance = _internalProperty!.GetValue(null);
            if (internalInstance is null)
            {
                return false;
            }

            // A fresh boxed status is passed in the args array so the invoked method can write its
            // ref parameter back into that array.
            object status = Activator.CreateInstance(_statusType!)!;
            object?[] args = { connection, status };
            // The cast assumes a bool return; any mismatch or native exception falls into the
            // catch below.
            bool ok = (bool)_getQuickStatusMethod!.Invoke(internalInstance, args)!;
            if (!ok)
            {
                // Transient per-connection failure — don't latch.
                return false;
            }

            // The written-back value must be read from args, since the local variable still holds
            // the original box.
            status = args[1]!; // struct: ref param written back into the boxed copy we passed in

            // These unboxing casts need the fields to be exactly int and float, otherwise they
            // throw and are logged.
            int pingMs = (int)_pingField!.GetValue(status)!;
            float qualityLocal = (float)_qualityLocalField!.GetValue(status)!;
            float qualityRemote = (float)_qualityRemoteField!.GetValue(status)!;
            stats = new SteamConnectionStats(pingMs, qualityLocal, qualityRemote);
            return true;
        }
        catch (Exception ex)
        {
            // Unlike metadata failures, this is not latched: it is logged on each failing read and
            // retried on the next call.
            Log.Warn("Network", $"Steam quick-status read failed: {ex.Message}");
            return false;
        }
    }

    private static bool EnsureMetadata()
    {
        if (_metadataResolved)
        {
            return _metadataAvailable;
        }

        lock (SyncRoot)
        {
            if (_metadataResolved)
            {
                return _metadataAvailable;
            }

            // Set before the lookup so every outcome, including an exception, is kept; later calls
            // return _metadataAvailable without retrying or logging again.
            _metadataResolved = true;

            try
            {
                Assembly asm = typeof(SteamClient).Assembly;

                // SteamNetworkingSockets.Internal is not public, so it is accessed reflectively.
                _internalProperty = asm.GetType("Steamworks.SteamNetworkingSockets")
                    ?.GetProperty("Internal", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                _statusType = asm.GetType("Steamworks.Data.SteamNetworkingQuickConnectionStatus");

                if (_internalProperty is null || _statusType is null)
                {
                    Log.Warn("Network", "Steam quick-status reflection unavailable: missing Internal property or status type");
                    return false;
                }

                // Looked up on the property's declared type, because the instance it is invoked on
                // comes from that property.
                _getQuickStatusMethod = _internalProperty.PropertyType.GetMethod("GetQuickConnectionStatus", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                _pingField = ResolveField(_statusType, "Ping");
                _qualityLocalField = ResolveField(_statusType, "ConnectionQualityLocal");
                _qualityRemoteField = ResolveField(_statusType, "ConnectionQualityRemote");

                _metadataAvailable = _getQuickStatusMethod is not null
                    && _pingField is not null
                    && _qualityLocalField is not null
                    && _qualityRemoteField is not null;

                if (!_metadataAvailable)
                {
                    Log.Warn("Network", $"Steam quick-status reflection unavailable: one or more members missing");
                }

                return _metadataAvailable;
            }
            catch (Exception ex)
            {
                Log.Warn("Network", $"Steam quick-status reflection unavailable: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// Also matches non-public fields; a missing field yields null, which makes _metadataAvailable
    /// false.
    /// </summary>
    private static FieldInfo? ResolveField(Type t, string name)
        => t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
}
