using Godot;

namespace ButlersMansion.Game.Items;

[GlobalClass]
public partial class ItemCatalogEntry : Resource
{
    /// <summary>Static item identity and metadata.</summary>
    [Export]
    public ItemDefinition Definition { get; set; }

    /// <summary>Replicated world representation for this item.</summary>
    [Export]
    public PackedScene WorldScene { get; set; }

    /// <summary>Whether this item may be placed in a furniture container.</summary>
    [Export]
    public bool IsLootable { get; set; } = true;
}
