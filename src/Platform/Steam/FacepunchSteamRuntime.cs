/*
 * Loads and drives the Facepunch Steamworks client for a game process. Initialize first registers
 * a resolver that looks for steam_api64.dll in the Steamworks assembly, app base, working, Godot
 * project and executable directories. It then starts the client, routes networking debug output
 * into the game log and starts relay network access. RunCallbacks must be pumped while the client
 * is initialized, and Shutdown unhooks the debug handler and tears the client down. The resolver
 * flag, loaded handle and path are static and shared by every instance, while the init and enabled
 * flags belong to each instance.
 */
using ButlersMansion.Core.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using NativeLibrary = System.Runtime.InteropServices.NativeLibrary;

namespace ButlersMansion.Platform.Steam;

public sealed class FacepunchSteamRuntime : ISteamRuntime
{
    private const string SteamApi64 = "steam_api64";
    /// <summary>
    /// Guards the static handle and path so that only the first successfully loaded handle is
    /// stored and then reused.
    /// </summary>
    private static readonly object _nativeLibraryLock = new();
    private static bool _nativeResolverRegistered;
    private static nint _steamNativeLibraryHandle;
    private static string? _steamNativeLibraryPath;
    private bool _initialized;
    private bool _enabled;
    private bool _networkDebugSubscribed;
    private string _localPersonaName = string.Empty;

    public bool IsEnabled => _enabled;
    public bool IsAvailable => _initialized && global::Steamworks.SteamClient.IsValid;
    /// <summary>
    /// Reports 0 whenever the client is not initialized or is no longer valid.
    /// </summary>
    public ulong LocalSteamId => (ulong)(IsAvailable ? global::Steamworks.SteamClient.SteamId : (global::Steamworks.SteamId)0UL);
    /// <summary>
    /// Falls back to the name cached at init, which is empty before a successful init and after
    /// Shutdown.
    /// </summary>
    public string LocalPersonaName => IsAvailable ? global::Steamworks.SteamClient.Name : _localPersonaName;
    public string RelayStatus => IsAvailable ? global::Steamworks.SteamNetworkingUtils.Status.ToString() : "unavailable";

    public void Initialize(SteamRuntimeOptions options)
    {
        // Only a successful init makes this a no-op; after a failed or disabled attempt, a later
        // call tries again.
        if (_initialized)
        {
            return;
        }

        // A dedicated server never starts the Steam client, even when Steam is enabled in the
        // options.
        _enabled = options.Enabled && !options.DedicatedServer;
        if (!_enabled)
        {
            return;
        }

        try
        {
            // The resolver has to be registered before Init makes the first native call through
            // the Steamworks assembly, because a native library is resolved when it is first used.
            RegisterNativeLibraryResolver();
            Log.Info("Steam", $"Initializing Steam client appId={options.AppId} cwd='{Environment.CurrentDirectory}' baseDir='{AppContext.BaseDirectory}'");
            global::Steamworks.SteamClient.Init(options.AppId, false);
            // Client validity, not the absence of an exception, decides whether the runtime counts
            // as initialized.
            _initialized = global::Steamworks.SteamClient.IsValid;
            _localPersonaName = _initialized ? global::Steamworks.SteamClient.Name : string.Empty;
            if (_initialized)
            {
                // Debug output is routed before relay access starts, so anything emitted while
                // relay access starts already reaches the log.
                ConfigureNetworkingDebug(options.NetworkDebug);
                global::Steamworks.SteamNetworkingUtils.InitRelayNetworkAccess();
            }
            if (_initialized)
            {
                Log.Info("Steam", $"Steam client initialized as {_localPersonaName} ({LocalSteamId}); loggedOn={(global::Steamworks.SteamClient.IsLoggedOn)}; relayStatus={(global::Steamworks.SteamNetworkingUtils.Status)}");
            }
            else
            {
                Log.Warn("Steam", "Steam client init completed but SteamClient.IsValid is false");
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a native library that cannot be found, leaves the runtime
            // disabled so IsEnabled reports false.
            _initialized = false;
            _enabled = false;
            Log.Warn("Steam", "Steam unavailable: " + ex.Message);
        }
    }

    public void RunCallbacks()
    {
        if (!_initialized)
        {
            return;
        }

        try
        {
            // Errors are logged rather than rethrown, so a failing pump does not break the
            // caller's loop.
            global::Steamworks.SteamClient.RunCallbacks();
        }
        catch (Exception ex)
        {
            Log.Warn("Steam", "Steam callback pump failed: " + ex.Message);
        }
    }

    public void Shutdown()
    {
        if (!_initialized)
        {
            return;
        }

        try
        {
            if (_networkDebugSubscribed)
            {
                // Detached before the client shuts down so that no debug output is routed after
                // teardown.
                global::Steamworks.SteamNetworkingUtils.OnDebugOutput -= HandleNetworkingDebugOutput;
                _networkDebugSubscribed = false;
            }
            global::Steamworks.SteamClient.Shutdown();
        }
        catch (Exception ex)
        {
            Log.Warn("Steam", "Steam shutdown failed: " + ex.Message);
        }
        finally
        {
            // Reset in finally so state is cleared even when shutdown throws, which lets a later
            // Initialize start over.
            _initialized = false;
            _enabled = false;
            _localPersonaName = string.Empty;
        }
    }

    private void ConfigureNetworkingDebug(bool verbose)
    {
        // Removing before adding keeps exactly one subscription if this runs more than once.
        global::Steamworks.SteamNetworkingUtils.OnDebugOutput -= HandleNetworkingDebugOutput;
        global::Steamworks.SteamNetworkingUtils.OnDebugOutput += HandleNetworkingDebugOutput;
        // Verbose mode passes messages down to the Msg level; otherwise only warnings and more
        // severe levels are emitted.
        global::Steamworks.SteamNetworkingUtils.DebugLevel = verbose
            ? global::Steamworks.NetDebugOutput.Msg
            : global::Steamworks.NetDebugOutput.Warning;
        _networkDebugSubscribed = true;
    }

    private static void RegisterNativeLibraryResolver()
    {
        if (_nativeResolverRegistered)
        {
            return;
        }

        try
        {
            // Only DllImport calls from the Steamworks assembly go through this resolver.
            NativeLibrary.SetDllImportResolver(typeof(global::Steamworks.SteamClient).Assembly, ResolveSteamNativeLibrary);
            _nativeResolverRegistered = true;
            Log.Info("Steam", "Registered Steam native library resolver; steam_api64.dll search paths: " + string.Join("; ", SteamNativeLibrarySearchPaths()));
        }
        catch (InvalidOperationException)
        {
            // Another code path already registered a resolver for this assembly.
            _nativeResolverRegistered = true;
        }
    }

    private static nint ResolveSteamNativeLibrary(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Returning 0 tells the runtime to fall back to its default probing for any other library.
        if (!IsSteamApiLibrary(libraryName))
        {
            return 0;
        }

        lock (_nativeLibraryLock)
        {
            // Once a load has succeeded, later lookups reuse the handle without touching the disk.
            if (_steamNativeLibraryHandle != 0)
            {
                return _steamNativeLibraryHandle;
            }
        }

        foreach (var directory in SteamNativeLibrarySearchPaths())
        {
            var candidate = Path.Combine(directory, SteamApi64 + ".dll");
            if (!File.Exists(candidate))
            {
                continue;
            }

            try
            {
                // Loaded outside the lock; the check below stores only the first handle if two
                // threads race, and both callers return that stored handle.
                nint handle = NativeLibrary.Load(candidate);
                lock (_nativeLibraryLock)
                {
                    if (_steamNativeLibraryHandle == 0)
                    {
                        _steamNativeLibraryHandle = handle;
                        _steamNativeLibraryPath = candidate;
                        Log.Info("Steam", $"Loaded {SteamApi64}.dll from {_steamNativeLibraryPath}");
                    }
                    return _steamNativeLibraryHandle;
                }
            }
            catch (Exception ex)
            {
                // A candidate that exists but fails to load is logged, and the next directory is
                // tried.
                Log.Warn("Steam", $"Failed to load {SteamApi64}.dll from {candidate}: {ex.Message}");
            }
        }

        return 0;
    }

    private static bool IsSteamApiLibrary(string libraryName)
    {
        // The extension is dropped, so 'steam_api64', 'steam_api64.dll' and 'STEAM_API64.DLL' all
        // match, while 'steam_api' does not.
        var normalized = Path.GetFileNameWithoutExtension(libraryName);
        return string.Equals(normalized, SteamApi64, StringComparison.OrdinalIgnoreCase);
    }

    private static IEnumerable<string> SteamNativeLibrarySearchPaths()
    {
        // Case-insensitive set, so the same directory reached by several routes is probed once.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddDirectory(paths, Path.GetDirectoryName(typeof(global::Steamworks.SteamClient).Assembly.Location));
        AddDirectory(paths, AppContext.BaseDirectory);
        AddDirectory(paths, Environment.CurrentDirectory);
        AddDirectory(paths, Godot.ProjectSettings.GlobalizePath("res://"));
        AddDirectory(paths, Path.GetDirectoryName(Godot.OS.GetExecutablePath()));
        return paths;
    }

    private static void AddDirectory(HashSet<string> paths, string? directory)
    {
        if (!string.IsNullOrWhiteSpace(directory))
        {
            try
            {
                // GetFullPath turns relative forms such as '.' into absolute paths before
                // deduplication.
                paths.Add(Path.GetFullPath(directory));
            }
            catch
            {
                // Ignore invalid paths.
            }
        }
    }

    private static void HandleNetworkingDebugOutput(global::Steamworks.NetDebugOutput level, string message)
    {
        var text = message.Trim();
        if (text.Length == 0)
        {
            return;
        }

        var cat = "SteamNet";
        // Relies on more severe levels having smaller values: anything at or below Error logs as
        // an error, anything up to Warning logs as a warning, and the rest logs as info.
        if (level <= global::Steamworks.NetDebugOutput.Error)
        {
            Log.Error(cat, $"[{level}] {text}");
        }
        else if (level <= global::Steamworks.NetDebugOutput.Warning)
        {
            Log.Warn(cat, $"[{level}] {text}");
        }
        else
        {
            Log.Info(cat, $"[{level}] {text}");
        }
    }
}
