namespace ButlersMansion.Match.Scenes;

// Small fixed MVP roster. Add ids append-only when scenes are added.
public enum MatchSceneId : byte
{
    /// <summary>
    /// Byte ids travel on the wire; only append new ones.
    /// </summary>
    None = 0,
    Lobby = 1,
    Mansion = 2,
}
