using Godot;

namespace ButlersMansion.Core;

/// <summary>
/// Genuinely generic operations over Godot's node tree. These never depend on
/// game concepts, so they have a real second use and no wrapper layer needed.
/// </summary>
public static class NodeTreeExtensions
{
    /// <summary>
    /// Depth-first walk of a scene's tree (root first, then descendants). Lazy so
    /// callers can stop at the first match via <see cref="Enumerable.FirstOrDefault{TSource}(IEnumerable{TSource})"/>
    /// without materialising the whole tree.
    /// </summary>
    public static IEnumerable<Node> WalkTree(this Node root)
    {
        // Root comes before its children, giving pre-order. Each level of depth adds one nested
        // iterator per yielded node.
        yield return root;
        foreach (var child in root.GetChildren())
        {
            foreach (var descendant in child.WalkTree())
            {
                yield return descendant;
            }
        }
    }
}
