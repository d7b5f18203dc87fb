/*
 * Godot resource that holds a list of capabilities and finds one by id, comparing both sides after
 * ItemCapabilities.Normalize trims and lowercases them.
 */
using Godot;

namespace ButlersMansion.Game.Items;

[GlobalClass]
public partial class CapabilityCatalog : Resource
{
    [Export] public Godot.Collections.Array<Capability> Entries { get; set; } = new();

    public bool TryGet(string id, out Capability? capability)
    {
        if (!string.IsNullOrWhiteSpace(id))
        {
            string? normalized = ItemCapabilities.Normalize(id);
            foreach (Capability? entry in Entries)
            {
                if (entry is null)
                    continue;
                // Entry ids are normalized too, so " Broom" matches "broom"; null entries are
                // skipped and the first match wins.
                if (ItemCapabilities.Normalize(entry.EffectiveId) == normalized)
                {
                    capability = entry;
                    return true;
                }
            }
        }

        capability = null;
        return false;
    }
}
