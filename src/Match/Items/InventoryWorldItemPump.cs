/*
 * Copies the pose and velocities of physically simulating dropped items from their live rigid-body
 * nodes into the matching inventory entries on every Tick. An item is frozen once its linear and
 * angular speeds have both stayed at or under their thresholds for SettleDelayMs. The resting
 * timer is kept per RegisteredWorldItem and is cleared whenever the item speeds up again. One
 * shared timestamp limits moving broadcasts to one per interval, while any settle asks for a
 * broadcast at once.
 */
using System.Collections.Generic;
using ButlersMansion.Core.Logging;
using ButlersMansion.Game.Items;
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Match.Items;

/// <summary>
/// Polls simulating <see cref="ItemWorldObject"/> rigid bodies, updates replicated pose/velocity,
/// and freezes items that have settled. Owns the settle timer and broadcast throttle.
/// </summary>
internal sealed class InventoryWorldItemPump
{
    /// <summary>
    /// Compared with the magnitude of the node's linear velocity; the angular threshold below is
    /// checked the same way, and both must hold.
    /// </summary>
    private const float LinearSettleSpeed = 0.08f;

    private const float AngularSettleSpeed = 0.18f;

    /// <summary>
    /// E.g. the first resting tick at 1000 ms means the item freezes on the first tick at or after
    /// 1350 ms.
    /// </summary>
    private const ulong SettleDelayMs = 350;

    private const ulong MovingBroadcastIntervalMs = 250;

    private ulong _nextMovingBroadcastAtMs;

    /// <summary>
    /// Steps physics for all simulating items. Returns true when inventory state should be
    /// rebroadcast (item settled or throttled moving snapshot).
    /// </summary>
    public bool Tick(
        IReadOnlyDictionary<string, InventoryItemEntry> items,
        IReadOnlyDictionary<string, RegisteredWorldItem> worldItems,
        ulong nowMs)
    {
        var anySettled = false;
        var anySimulatingUpdate = false;

        foreach (var item in items.Values)
        {
            if (!item.IsInWorld || !item.IsSimulating)
                continue;

            // Entries whose node is unregistered or freed are skipped and don't count toward a
            // moving broadcast.
            if (!worldItems.TryGetValue(item.WorldObjectId, out var live) ||
                !GodotObject.IsInstanceValid(live.Node))
                continue;

            var node = live.Node;
            anySimulatingUpdate = true;
            UpdateItemFromNode(item, node);

            var linearSettled = node.LinearVelocity.Length() <= LinearSettleSpeed;
            var angularSettled = node.AngularVelocity.Length() <= AngularSettleSpeed;
            if (!linearSettled || !angularSettled)
            {
                live.SettleStartedAtMs = null;
                continue;
            }

            // Only the first tick of a resting streak sets the start time.
            live.SettleStartedAtMs ??= nowMs;
            if (nowMs - live.SettleStartedAtMs.Value < SettleDelayMs)
                continue;

            // Velocities are zeroed before freezing, and the node is read again afterwards so the
            // stored pose matches where the frozen body ended up.
            item.IsSimulating = false;
            item.VelocityX = item.VelocityY = item.VelocityZ = 0f;
            item.AngularVelocityX = item.AngularVelocityY = item.AngularVelocityZ = 0f;
            node.FreezeAsSettled();
            UpdateItemFromNode(item, node);
            live.SettleStartedAtMs = null;
            anySettled = true;
        }

        if (anySettled)
        {
            // A settle also pushes the next moving broadcast one interval out, since this
            // broadcast already carries the current state.
            _nextMovingBroadcastAtMs = nowMs + MovingBroadcastIntervalMs;
            return true;
        }

        if (anySimulatingUpdate && nowMs >= _nextMovingBroadcastAtMs)
        {
            _nextMovingBroadcastAtMs = nowMs + MovingBroadcastIntervalMs;
            return true;
        }

        return false;
    }

    public void Reset()
    {
        // Zero makes the next tick that updates any simulating item broadcast at once.
        _nextMovingBroadcastAtMs = 0;
    }

    public static void UpdateItemFromNode(InventoryItemEntry item, ItemWorldObject node)
    {
        item.X = node.GlobalPosition.X;
        item.Y = node.GlobalPosition.Y;
        item.Z = node.GlobalPosition.Z;
        item.RotationX = node.GlobalRotation.X;
        item.RotationY = node.GlobalRotation.Y;
        item.RotationZ = node.GlobalRotation.Z;
        item.VelocityX = node.LinearVelocity.X;
        item.VelocityY = node.LinearVelocity.Y;
        item.VelocityZ = node.LinearVelocity.Z;
        item.AngularVelocityX = node.AngularVelocity.X;
        item.AngularVelocityY = node.AngularVelocity.Y;
        item.AngularVelocityZ = node.AngularVelocity.Z;
    }
}
