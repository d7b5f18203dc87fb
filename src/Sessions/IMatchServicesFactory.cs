/*
 * Builds the match services for the given local peer id.
 */
using ButlersMansion.Match;

namespace ButlersMansion.Sessions;

public interface IMatchServicesFactory
{
    MatchServices Create(int localPeerId);
}
