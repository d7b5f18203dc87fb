/*
 * Godot resource for a single capability: a blank Id falls back to the resource path, and a blank
 * DisplayName falls back to that effective id.
 */
using Godot;

namespace ButlersMansion.Game.Items;

[GlobalClass]
public partial class Capability : Resource
{
    [Export] public string Id { get; set; } = string.Empty;
    [Export] public string DisplayName { get; set; } = string.Empty;

    public string EffectiveId => string.IsNullOrWhiteSpace(Id) ? ResourcePath : Id.Trim();
    public string EffectiveDisplayName => string.IsNullOrWhiteSpace(DisplayName)
        ? EffectiveId
        : DisplayName.Trim();
}
