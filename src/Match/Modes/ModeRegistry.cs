/*
 * Keeps a fixed table of game modes keyed by id and turns an id into a mode. A null, empty or
 * unregistered id logs a warning and falls back to the mafia default.
 */
using ButlersMansion.Core.Logging;

namespace ButlersMansion.Match.Modes;

public static class ModeRegistry
{
    public const string DefaultModeId = "mafia";

    private static readonly Dictionary<string, IGameMode> Modes = new()
    {
        ["mafia"] = new MafiaGameMode(),
    };

    /// <summary>
    /// Default indexes the table directly, so DefaultModeId must remain a key of Modes or this
    /// throws.
    /// </summary>
    public static IGameMode Default => Modes[DefaultModeId];

    public static IReadOnlyCollection<IGameMode> All => Modes.Values;

    public static IGameMode Resolve(string? id)
    {
        if (!string.IsNullOrEmpty(id) && Modes.TryGetValue(id, out var mode))
        {
            return mode;
        }
        Log.Warn("ModeRegistry", $"Unknown mode '{id}', falling back to '{DefaultModeId}'");
        return Default;
    }

    public static bool IsKnown(string? id) => !string.IsNullOrEmpty(id) && Modes.ContainsKey(id);
}
