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
}

public enum ChatChannel : byte
{
    /// <summary>
    /// Dead is a separate channel from All.
    /// </summary>
    All,
    Dead,
}
