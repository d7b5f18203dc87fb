/*
 * Server-side helpers that push a chore's state packet to clients and report its completion to the
 * ChoreSystem. PublishCompletion broadcasts state first, then runs the optional callback, then
 * notifies the system and returns its answer.
 */
using System;
using ButlersMansion.Game.World;

namespace ButlersMansion.Game.Chores
{
    internal static class ChoreServerFlow
    {
        public static void PublishState(IServerChore chore, WorldObjects worldObjects)
        {
            var packet = chore.BuildStatePacket();
            // A chore with nothing to report returns null and nothing is broadcast.
            if (packet is not null)
                worldObjects.Broadcast(packet);
        }

        public static bool PublishCompletion(
            IServerChore chore,
            ChoreSystem system,
            WorldObjects worldObjects,
            int peerId,
            Action? fireEvents = null)
        {
            PublishState(chore, worldObjects);
            return NotifyCompletion(chore, system, peerId, fireEvents);
        }

        public static bool NotifyCompletion(IServerChore chore, ChoreSystem system, int peerId, Action? fireEvents = null)
        {
            // The callback runs before the system is notified.
            fireEvents?.Invoke();
            return system.ServerNotifyChoreCompleted(chore.Id, peerId);
        }
    }
}
