namespace ButlersMansion.UI.Match.State;

/// <summary>领域派生快照。</summary>
internal sealed record MatchHudStateSnapshot(
    MatchHudChromeState Chrome,
    PrepareHudState Prepare,
    RoleRevealHudState RoleReveal,
    ActionHudState Action,
    TaskListHudState Tasks,
    ResultHudState Result,
    EscMenuHudState EscMenu,
    WardrobeHudState Wardrobe);
