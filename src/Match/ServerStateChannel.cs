namespace ButlersMansion.Match;

/// <summary>
/// Server-owned domains carried by the snapshot/delta pipeline. Keep clear world packets such as
/// explosions on their own decoded channels so snapshot chunks do not create fake ordering.
/// </summary>
internal enum ServerStateChannel
{
    WorldObjects,
    Inventory,
    Wardrobe,
    Chores,
    Players,
    RoundRules,
}
