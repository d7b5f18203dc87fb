using Godot;

namespace ButlersMansion.Match;

/// <summary>Resolve the owning <see cref="Match"/> from any descendant node.</summary>
public static class MatchNodeLookup
{
    public static Match? FindMatch(Node? node)
    {
        while (node != null)
        {
            if (node is Match match)
            {
                return match;
            }

            node = node.GetParent();
        }

        return null;
    }
}
