/*
 * Defines a laundry delivery chore placed in the Godot scene: it counts and checks its drop zone
 * and basket item, and builds the server-side chore. Editor warnings come from the node's own
 * descendants. ValidateChore and CreateServerChore instead look up drop zones by chore id through
 * ChoreParts and need their server objects to resolve. CreateServerChore uses the first drop zone
 * that resolves, or logs a warning and passes null.
 */
using Godot;
using ButlersMansion.Core.Logging;
using ButlersMansion.Game.Items;
using ButlersMansion.Match.Chores;
using ButlersMansion.Match.World;

namespace ButlersMansion.Game.Chores.Laundry;

[Tool]
[GlobalClass]
public partial class LaundryChoreNode : ChoreSourceNode3D
{
    public LaundryChoreNode()
    {
        EstimatedSeconds = 15f;
    }

    protected override string DefinitionId => "laundry_delivery";

    protected override ChoreCategory Category => ChoreCategory.Delivery;

    protected override string[] RequiredCapabilities => ["basket"];

    public override ChoreValidationResult ValidateChore(WorldObjects worldObjects)
    {
        var errors = new System.Collections.Generic.List<string>();
        var warnings = new System.Collections.Generic.List<string>();
        var dropZones = 0;
        var baskets = 0;
        ChoreSceneQuery.AddDisplayNameFallbackWarning(DisplayName, warnings);

        foreach (var dropZone in ChoreParts.FindParts<LaundryDropZoneObject>(EffectiveChoreId))
        {
            dropZones++;
            if (!ChoreParts.TryGetServerObject<ServerLaundryDropZone>(dropZone, out _))
                errors.Add($"Laundry drop zone '{dropZone.EffectiveObjectId}' is missing in WorldObjects");
        }

        foreach (var item in ChoreSceneQuery.Descendants<ItemWorldObject>(this))
        {
            // The null-conditional yields a nullable bool, so an item with no definition gives
            // null, fails the true check and is skipped like a non-basket item.
            if (item.Definition?.HasCapability("basket") != true) continue;
            baskets++;
            if (!worldObjects.TryGetServerObject(item.EffectiveObjectId, out _))
                errors.Add($"Laundry basket item '{item.EffectiveObjectId}' is missing in WorldObjects");
        }

        // A drop zone found by id but lacking a server object still counts here, so it gets a
        // missing-object error but does not add a count error.
        ChoreAuthoringValidation.AddSinglePartCountErrors("Laundry chore", "matching drop zone", dropZones, errors);
        ChoreAuthoringValidation.AddSinglePartCountErrors("Laundry chore", "basket item child", baskets, errors);
        return ChoreValidationResult.From(errors, warnings);
    }

    public override string[] _GetConfigurationWarnings()
    {
        var warnings = new System.Collections.Generic.List<string>(base._GetConfigurationWarnings());
        var dropZones = 0;
        var baskets = 0;

        // Drop zones are found as descendants regardless of ChoreId, so a child pointing at
        // another chore counts toward the total and also gets a mismatch warning.
        foreach (var dropZone in ChoreSceneQuery.Descendants<LaundryDropZoneObject>(this))
        {
            dropZones++;
            if (dropZone.EffectiveChoreId != EffectiveChoreId)
                warnings.Add($"Drop zone '{dropZone.Name}' points at ChoreId '{dropZone.EffectiveChoreId}' instead of this chore.");
        }

        foreach (var item in ChoreSceneQuery.Descendants<ItemWorldObject>(this))
        {
            if (item.Definition?.HasCapability("basket") == true)
                baskets++;
        }

        // Zero drop zones gives the "needs one" warning and two gives the "expects exactly one"
        // warning.
        if (dropZones == 0) warnings.Add("Laundry chore needs one LaundryDropZoneObject child.");
        else if (dropZones > 1) warnings.Add("Laundry chore expects exactly one LaundryDropZoneObject child.");

        if (baskets == 0) warnings.Add("Laundry chore needs one basket pickup child with the 'basket' capability.");
        else if (baskets > 1) warnings.Add("Laundry chore expects exactly one basket pickup child.");

        return warnings.ToArray();
    }

    public override IServerChore CreateServerChore(WorldObjects worldObjects, ChoreSystem chores)
    {
        ServerLaundryDropZone? dropZone = null;
        // A zone whose server object cannot be resolved is skipped, so a later matching zone can
        // still be used.
        foreach (var node in ChoreParts.FindParts<LaundryDropZoneObject>(EffectiveChoreId))
        {
            if (ChoreParts.TryGetServerObject<ServerLaundryDropZone>(node, out var serverDropZone))
            {
                dropZone = serverDropZone;
                break;
            }
        }

        // The chore is still created with a null drop zone, and the warning says it will never
        // complete.
        if (dropZone == null)
            Log.Warn("Chores", $"Laundry chore '{EffectiveChoreId}' has no drop zone; chore will never complete");

        return new LaundryChore(Definition, dropZone, chores);
    }
}
