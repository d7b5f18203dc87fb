using ButlersMansion.Game.Items;
using Godot;

namespace ButlersMansion.Match.Items;

/// <summary>Tracks a live world-item node plus its authoritative home pose.</summary>
internal sealed class RegisteredWorldItem
{
    public required ItemWorldObject Node { get; init; }

    public required Vector3 HomePosition { get; init; }

    public required Vector3 HomeRotation { get; init; }

    /// <summary>
    /// Null while the item is moving or unsettled; holds the first tick time at which it fell below
    /// both settle speeds.
    /// </summary>
    public ulong? SettleStartedAtMs { get; set; }
}
