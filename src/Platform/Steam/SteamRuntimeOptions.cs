/*
 * An immutable value holding the Steam enable flag, the app id and two mode switches.
 */
using Godot;

namespace ButlersMansion.Platform.Steam;

public readonly record struct SteamRuntimeOptions(
    bool Enabled,
    uint AppId,
    bool DedicatedServer,
    bool NetworkDebug
);
