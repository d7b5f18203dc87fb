/*
 * Chooses where and how an inventory item comes back into the world when it is dropped, based on
 * the definition's drop policy. Build switches on that policy. ReturnHome restores the registered
 * home pose. AtPlayerFeet places the item at the player's latest server position, turned to the
 * player's yaw. Every other policy gives a thrown pose with velocities. When the player transform
 * lookups fail, each path falls back to the registered node or to the entry's stored coordinates,
 * and only the thrown path sets the last flag to true.
 */
using System.Collections.Generic;
using ButlersMansion.Game.Items;
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Match.Items;

internal static class InventoryDropPlacementBuilder
{
    public static InventoryDropPlacement Build(
        Match match,
        int peerId,
        ItemDefinition definition,
        InventoryItemEntry item,
        IReadOnlyDictionary<string, RegisteredWorldItem> worldItems)
    {
        // Any policy not named in a case below takes the default thrown path.
        switch (definition.DropPolicy)
        {
            case ItemDropPolicy.ReturnHome:
                var (homePos, homeRot) = BuildHomePose(item, worldItems);
                return new InventoryDropPlacement(homePos, homeRot, Vector3.Zero, Vector3.Zero, false);

            case ItemDropPolicy.AtPlayerFeet:
                // If the player's latest position is unavailable, no feet position can be
                // computed, so the item falls back to its home pose.
                if (TryComputePlayerFeetPosition(match, peerId, definition, out var feet))
                    return new InventoryDropPlacement(
                        feet,
                        BuildPlayerDropRotation(match, peerId, item, worldItems),
                        Vector3.Zero,
                        Vector3.Zero,
                        false);

                var (fallbackPos, fallbackRot) = BuildHomePose(item, worldItems);
                return new InventoryDropPlacement(fallbackPos, fallbackRot, Vector3.Zero, Vector3.Zero, false);

            default:
                var (position, rotation, linearVelocity, angularVelocity) =
                    BuildThrownDropPose(match, peerId, definition, item, worldItems);
                return new InventoryDropPlacement(
                    position,
                    rotation,
                    linearVelocity,
                    angularVelocity,
                    true);
        }
    }

    private static (Vector3 Position, Vector3 Rotation, Vector3 LinearVelocity, Vector3 AngularVelocity)
        BuildThrownDropPose(
            Match match,
            int peerId,
            ItemDefinition definition,
            InventoryItemEntry item,
            IReadOnlyDictionary<string, RegisteredWorldItem> worldItems)
    {
        // The spawn point sits 0.15 below the view origin and at least 0.1 along forward; e.g.
        // origin (0,1.7,0), forward (0,0,-1) and DropSpawnDistance 0 give (0,1.55,-0.1).
        if (match.Transforms.TryGetServerViewRay(peerId, out var origin, out var forward))
        {
            var position = origin + Vector3.Down * 0.15f + forward * Mathf.Max(
                0.1f,
                definition.DropSpawnDistance);
            // The rotation is (pitch, yaw, 0) from the latest transform, or zero when that lookup
            // fails, which can happen even though the view ray succeeded.
            var facingHints = match.Transforms.TryGetServerLatest(
                peerId,
                out _,
                out var yaw,
                out var pitch,
                out _)
                ? new Vector3(pitch, yaw, 0f)
                : Vector3.Zero;

            // Negative impulses are clamped to zero, so a definition can't push the item backward
            // or downward; the angular velocity is a fixed tumble for every thrown item.
            return (
                position,
                facingHints,
                forward * Mathf.Max(0f, definition.DropForwardImpulse)
                    + Vector3.Up * Mathf.Max(0f, definition.DropUpImpulse),
                new Vector3(0.7f, 1.1f, 0.35f));
        }

        // Without a view ray the item keeps its current node pose, or the entry's stored pose if
        // it isn't registered, with no velocity.
        if (worldItems.TryGetValue(item.WorldObjectId, out var worldItem))
            return (
                worldItem.Node.GlobalPosition,
                worldItem.Node.GlobalRotation,
                Vector3.Zero,
                Vector3.Zero);

        return (
            new Vector3(item.X, item.Y, item.Z),
            new Vector3(item.RotationX, item.RotationY, item.RotationZ),
            Vector3.Zero,
            Vector3.Zero);
    }

    private static bool TryComputePlayerFeetPosition(
        Match match,
        int peerId,
        ItemDefinition definition,
        out Vector3 feet)
    {
        if (!match.Transforms.TryGetServerLatest(peerId, out var playerPosition))
        {
            feet = Vector3.Zero;
            return false;
        }

        // Lifts the point by the definition's half-height, clamped to zero or more; e.g. player Y
        // 0 and DropHalfHeight 0.25 give Y 0.25.
        feet = new Vector3(
            playerPosition.X,
            playerPosition.Y
                + Mathf.Max(0f, definition.DropHalfHeight),
            playerPosition.Z);
        return true;
    }

    private static Vector3 BuildPlayerDropRotation(
        Match match,
        int peerId,
        InventoryItemEntry item,
        IReadOnlyDictionary<string, RegisteredWorldItem> worldItems)
    {
        // Only yaw is kept, so the item stays level and faces the player's heading.
        if (match.Transforms.TryGetServerLatest(peerId, out _, out var yaw, out _, out _))
            return new Vector3(0f, yaw, 0f);

        return worldItems.TryGetValue(item.WorldObjectId, out var worldItem)
            ? worldItem.Node.GlobalRotation
            : new Vector3(item.RotationX, item.RotationY, item.RotationZ);
    }

    private static (Vector3 Position, Vector3 Rotation) BuildHomePose(
        InventoryItemEntry item,
        IReadOnlyDictionary<string, RegisteredWorldItem> worldItems)
    {
        // An unregistered item uses the coordinates last stored on its entry instead of a home
        // pose.
        return worldItems.TryGetValue(item.WorldObjectId, out var worldItem)
            ? (worldItem.HomePosition, worldItem.HomeRotation)
            : (new Vector3(item.X, item.Y, item.Z),
                new Vector3(item.RotationX, item.RotationY, item.RotationZ));
    }
}
