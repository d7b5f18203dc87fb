namespace ButlersMansion.UI.Chat;

/// <summary>
/// Byte-backed; the numeric values follow declaration order, so inserting a member changes the
/// values of every later one.
/// </summary>
public enum ChatMessageKind : byte
{
    System,
    Player,
    Announcement,
    /// <summary>
    /// A line about the match itself, shown in the accent colour without a sender. No packet kind
    /// maps to it.
    /// </summary>
    Match,
}

public enum ChatChannel : byte
{
    /// <summary>
    /// Dead is a separate channel from All.
    /// </summary>
    All,
    Dead,
}
