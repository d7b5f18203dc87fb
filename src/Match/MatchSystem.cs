using Godot;

namespace ButlersMansion.Match;

/// <summary>
/// Base class for child nodes that belong to a <see cref="Match"/>.
/// Resolves the match from the Godot parent node.
/// </summary>
public abstract partial class MatchSystem : Node
{
    /// <summary>
    /// Assumes the direct parent is a Match; nested deeper, this fails rather than searching
    /// upward.
    /// </summary>
    public Match Match => GetParent<Match>();
    public MatchServices Services => Match.Services;
}
