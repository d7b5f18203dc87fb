/*
 * Gets the 3D physics direct space state for a node through its viewport's world, and throws with
 * the node's path when there is no viewport, world or space state.
 */
using System;
using Godot;

namespace ButlersMansion.Match.Physics
{
    public static class MatchPhysicsSpace
    {
        public static PhysicsDirectSpaceState3D GetDirectSpaceState(Node node)
        {
            return node.GetViewport()?.FindWorld3D()?.DirectSpaceState
                ?? throw new InvalidOperationException(
                    $"Node '{node.GetPath()}' is not attached to a viewport with a 3D world.");
        }
    }
}
