namespace ButlersMansion.UI.Match.State;

/// <summary>UI convenience projection derived from existing lifecycle snapshots.</summary>
public enum RoundOutcomeKind : byte
{
    None,
    Won,
    Lost,
    Spectator,
}
