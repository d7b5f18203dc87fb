/*
 * Places a meeting bell in the Godot scene that offers living players a "Ring bell" tap prompt.
 * For server-side handling, it creates a ServerMeetingBell that carries the bell's object id,
 * world position and meeting location name. In the editor, property validation refreshes the
 * warning shown when the location name is blank.
 */
using System.Collections.Generic;
using ButlersMansion.Game.World.Interactions;
using Godot;
using ButlersMansion.Game.World;

namespace ButlersMansion.Game.World.Interactables.MeetingBell;

[Tool]
[GlobalClass]
public partial class MeetingBellObject : InteractableObject
{
    [Export] public string MeetingLocationName { get; set; } = "the dining room";

    public MeetingBellObject()
    {
        DisplayName = "Meeting Bell";
    }

    public override IServerWorldObject CreateServerObject()
    {
        // GlobalPosition is read when this is called, so the server object gets the node's
        // position at creation time.
        return new ServerMeetingBell(
            EffectiveObjectId, GlobalPosition, MeetingLocationName);
    }

    /// <summary>
    /// Offers the ring prompt only to living players, and only when the
    /// client interaction runtime (if any) allows calling the meeting bell.
    /// </summary>
    public override InteractionDescriptor? GetClientDescriptor(in InteractionContext ctx)
    {
        if (!ctx.IsAlive)
        {
            return null;
        }

        var runtime = ClientInteractionRuntimeLookup.Find(this);
        // If no runtime is found, the prompt is still offered; only a runtime that is present can
        // withhold it.
        if (runtime is not null && !runtime.CanCallMeetingBell(ctx.IsAlive))
        {
            return null;
        }

        return InteractionDescriptor.Tap("Ring bell", DisplayName);
    }

    public override string[] _GetConfigurationWarnings()
    {
        var warnings = new List<string>();
        if (string.IsNullOrWhiteSpace(MeetingLocationName))
        {
            warnings.Add("MeetingLocationName is empty; players need a clear gathering location.");
        }

        return warnings.ToArray();
    }

    public override void _ValidateProperty(Godot.Collections.Dictionary property)
    {
        if (Engine.IsEditorHint())
        {
            UpdateConfigurationWarnings();
        }
    }
}
