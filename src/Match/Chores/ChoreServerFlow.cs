/*
 * Server helpers for a chore change: broadcast the chore's state packet if it builds one, then run
 * the optional event callback and report the completion to the chore system, returning its answer.
 */
using System;
using ButlersMansion.Game.Chores;
using ButlersMansion.Match.World;

namespace ButlersMansion.Match.Chores;

internal static class ChoreServerFlow
{
    public static void PublishState(IServerChore chore, WorldObjects worldObjects)
    {
        var packet = chore.BuildStatePacket();
        if (packet != null)
            worldObjects.Broadcast(packet);
    }

    public static bool PublishCompletion(IServerChore chore, ChoreSystem system, WorldObjects worldObjects, int peerId,
        Action? fireEvents = null)
    {
        // The state broadcast goes out before the completion is reported.
        PublishState(chore, worldObjects);
        return NotifyCompletion(chore, system, peerId, fireEvents);
    }

    public static bool NotifyCompletion(IServerChore chore, ChoreSystem system, int peerId, Action? fireEvents = null)
    {
        // The callback runs before the chore system hears of the completion.
        fireEvents?.Invoke();
        return system.ServerNotifyChoreCompleted(chore.Id, peerId);
    }
}
