using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Roles;

namespace ButlersMansion.UI.Match.State;

/// <summary>
/// Datos visuales del encabezado de rol.
/// </summary>
public sealed record RoleHeaderHudState(
    bool IsVisible,
    string PlayerDisplayName,
    string ViewedDisplayName,
    Role Role,
    MatchPhase Phase,
    string StatusText)
{
    /// <summary>
    /// Placeholder header: the player name reads "Unknown" while the viewed name stays empty, and
    /// Role is Unassigned and Phase Unknown.
    /// </summary>
    public static RoleHeaderHudState Empty { get; } = new(
        IsVisible: false,
        PlayerDisplayName: "Unknown",
        ViewedDisplayName: string.Empty,
        Role: Role.Unassigned,
        Phase: MatchPhase.Unknown,
        StatusText: string.Empty);
}
