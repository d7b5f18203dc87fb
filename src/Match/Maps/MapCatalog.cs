/*
 * Static registry mapping map ids to map definitions with scene paths, built once when the class
 * is first used. Resolve always returns a definition, falling back to the default map with a
 * warning, while IsKnown reports membership without any fallback.
 */
using System.Collections.Generic;

namespace ButlersMansion.Match.Maps;

/// <summary>
/// Static map registry.
/// </summary>
public static class MapCatalog
{
    public const string DefaultMapId = "dev_map_1";

    /// <summary>
    /// Keys use the default case-sensitive comparer, so "Dev_Map_2" is not found.
    /// </summary>
    private static readonly Dictionary<string, MapDefinition> Maps = new()
    {
        [DefaultMapId] = new MapDefinition(DefaultMapId, "Dev Map 1", "res://scenes/levels/maps/dev_map_1/dev_map_1.tscn", ""),
        ["dev_map_2"] = new MapDefinition("dev_map_2", "Dev Map 2", "res://scenes/levels/maps/dev_map_2/dev_map_2.tscn", ""),
        ["mansion_v1"] = new MapDefinition("mansion_v1", "Mansion v1", "res://scenes/levels/maps/mansion_v1/mansion_v1.tscn", "")
    };

    public static MapDefinition Default => Maps[DefaultMapId];

    public static IReadOnlyCollection<MapDefinition> All => Maps.Values;

    public static MapDefinition Resolve(string? id)
    {
        if (!string.IsNullOrEmpty(id) && Maps.TryGetValue(id, out MapDefinition? map))
        {
            return map;
        }

        // Null, empty and unknown ids all end here, so callers never receive null.
        Core.Logging.Log.Warn("MapCatalog", $"Unknown map '{id}', falling back to '{DefaultMapId}'");
        return Default;
    }

    public static bool IsKnown(string? id)
    {
        return !string.IsNullOrEmpty(id) && Maps.ContainsKey(id);
    }
}
