/*
 * Godot resource that describes an item: its identity and capability tags, how it is posed when
 * held, how it is dropped, and an optional behavior. Capability checks put both the stored tags
 * and the query through the same normalization (trim, invariant lowercase, drop blanks), so
 * matching ignores case and surrounding whitespace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace ButlersMansion.Game.Items;

[GlobalClass]
public partial class ItemDefinition : Resource
{
    [ExportGroup("Identity")]
    [Export] public string ItemId { get; set; } = string.Empty;
    [Export] public string DisplayName { get; set; } = "Item";
    [Export] public Godot.Collections.Array<string> Capabilities { get; set; } = new();

    [ExportGroup("Held View")]
    [Export] public PackedScene? HeldScene { get; set; }
    [Export] public Vector3 HeldLocalPosition { get; set; } = Vector3.Zero;
    [Export] public Vector3 HeldLocalRotationDegrees { get; set; } = Vector3.Zero;
    [Export] public Vector3 HeldLocalScale { get; set; } = Vector3.One;

    [ExportGroup("Dropping")]
    [Export] public float DropSpawnDistance { get; set; } = 0.85f;
    [Export] public float DropForwardImpulse { get; set; } = 4f;
    [Export] public float DropUpImpulse { get; set; } = 1.0f;
    [Export] public ItemDropPolicy DropPolicy { get; set; } = ItemDropPolicy.PhysicalThrow;
    [Export] public float DropHalfHeight { get; set; } = 0.2f;

    [ExportGroup("Behavior")]
    [Export] public ItemBehavior? Behavior { get; set; }

    /// <summary>
    /// Stable gameplay identity. Prefer the authored item id; fall back to the resource path
    /// when no id is set.
    /// </summary>
    public string EffectiveItemId =>
        string.IsNullOrWhiteSpace(ItemId)
            ? ResourcePath
            : ItemId.Trim();

    /// <summary>
    /// Falls back to EffectiveItemId, which may itself be the resource path, so an item with
    /// neither a name nor an id shows its path.
    /// </summary>
    public string EffectiveDisplayName =>
        string.IsNullOrWhiteSpace(DisplayName)
            ? EffectiveItemId
            : DisplayName.Trim();

    /// <summary>
    /// Recomputed from Capabilities on every access, so each HasCapability call normalizes the
    /// whole list again.
    /// </summary>
    public string[] NormalizedCapabilities => NormalizeCapabilities(Capabilities);

    public bool HasCapability(string capability)
    {
        string? normalized = NormalizeCapability(capability);
        // A null or blank query counts as satisfied, so HasCapability("  ") returns true for any
        // item.
        return normalized is null || NormalizedCapabilities.Contains(normalized);
    }

    public static string? NormalizeCapability(string? capability)
    {
        return string.IsNullOrWhiteSpace(capability)
            ? null
            : capability.Trim().ToLowerInvariant();
    }

    public static string[] NormalizeCapabilities(IEnumerable<string> capabilities)
    {
        // Distinct runs after normalization, so [" Open", "open", ""] becomes ["open"].
        return capabilities
            .Select(NormalizeCapability)
            .Where(capability => capability is not null)
            .Distinct()
            .Select(capability => capability!)
            .ToArray();
    }
}
