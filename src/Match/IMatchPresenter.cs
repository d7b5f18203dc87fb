using ButlersMansion.Game.Pawn;
using Godot;

namespace ButlersMansion.Match;

/// <summary>
/// Receives only the union of data needed by UI/scene code-behind. It must not be used as an
/// authority context and must not retain Match references.
/// </summary>
public interface IMatchPresenter : IMatchUi, IDisposable
{
    /// <summary>
    /// The presenter gets the Match only while mounting; by the contract above it must not keep a
    /// reference to it.
    /// </summary>
    void Mount(Node root, Match match, MatchServices services, int localPeerId);
}

public interface IMatchUi
{
    /// <summary>
    /// The death-cinematic flag is exposed so other UI can hold back while the cinematic is
    /// playing.
    /// </summary>
    bool IsDeathCinematicActive { get; }
    void BindSceneHud(Node hud);
    void SetTrackedPawn(PlayerPawn pawn);
    void SetDeathCinematicActive(bool active);
}
