namespace ButlersMansion.Match.Actions;

/// <summary>
/// Stable string id of a gameplay action (e.g. "wardrobe.enter"), sent to clients with each
/// result. Equality compares the string ordinally.
/// </summary>
public readonly record struct GameplayActionId(string Value)
{
    /// <summary>
    /// The bare id, so logs and packets carry "wardrobe.enter" rather than the record form. A
    /// default id reads as empty.
    /// </summary>
    public override string ToString() => Value ?? string.Empty;
}
