namespace ButlersMansion.Match.Phases;

public enum MatchPhase : byte
{
    /// <summary>
    /// Explicit values travel on the wire; the gap after 2 is intentional, so do not renumber.
    /// </summary>
    Prepare       = 0,
    RoleReveal    = 1,
    Action        = 2,
    Result        = 5,
    /// <summary>
    /// Placeholder for views that have no phase yet (the HUD's empty states). No phase object
    /// has this id, so the machine never enters it and it is never sent.
    /// </summary>
    Unknown       = 255,
}
