/*
 * Godot node that authors a fix-leakage maintenance chore and turns it into a server chore. Editor
 * warnings count LeakagePipeObject descendants and check that each points at this chore's id.
 * ValidateChore instead looks up parts registered under that id and checks that each has a server
 * object. CreateServerChore hands the first part with a server pipe, or none, to FixLeakageChore.
 */
using System.Collections.Generic;
using ButlersMansion.Core.Logging;
using ButlersMansion.Match.World;
using Godot;

namespace ButlersMansion.Game.Chores.FixLeakage;

[Tool]
[GlobalClass]
public partial class FixLeakageChoreNode : ChoreSourceNode3D
{
    public FixLeakageChoreNode()
    {
        EstimatedSeconds = 8f;
    }

    protected override string DefinitionId => "fix_leakage";
    protected override ChoreCategory Category => ChoreCategory.Maintenance;

    public override ChoreValidationResult ValidateChore(WorldObjects worldObjects)
    {
        var errors = new List<string>();
        var warnings = new List<string>();
        var pipeCount = 0;
        var choreId = EffectiveChoreId;

        ChoreSceneQuery.AddDisplayNameFallbackWarning(DisplayName, warnings);

        foreach (var pipe in ChoreParts.FindParts<LeakagePipeObject>(choreId))
        {
            pipeCount++;
            // A part found by chore id still fails when WorldObjects holds no server pipe for it,
            // and each such part adds its own error.
            if (!ChoreParts.TryGetServerObject<ServerLeakagePipe>(pipe, out _))
                errors.Add($"Leakage pipe '{pipe.EffectiveObjectId}' is missing in WorldObjects");
        }

        // The count includes pipes without server objects, so part-count rules and missing-object
        // errors are reported separately.
        ChoreAuthoringValidation.AddSinglePartCountErrors(
            "Fix leakage chore", "matching pipe", pipeCount, errors);
        return ChoreValidationResult.From(errors, warnings);
    }

    public override string[] _GetConfigurationWarnings()
    {
        var warnings = new List<string>(base._GetConfigurationWarnings());
        var pipeCount = 0;

        foreach (var piece in ChoreSceneQuery.Descendants<LeakagePipeObject>(this))
        {
            pipeCount++;

            // Mismatched pipes still count toward pipeCount, so a single child pointing elsewhere
            // gets this warning but no count warning.
            if (piece.EffectiveChoreId != EffectiveChoreId)
            {
                warnings.Add($"Pipe '{piece.Name}' points at ChoreId '{piece.EffectiveChoreId}' instead of this chore.");
            }
        }

        // Zero children warns that one is needed, two or more warn that exactly one is expected,
        // and exactly one adds nothing here.
        if (pipeCount == 0)
        {
            warnings.Add("Fix leakage chore needs one LeakagePipeObject child.");
        }
        else if (pipeCount > 1)
        {
            warnings.Add("Fix leakage chore expects exactly one LeakagePipeObject child.");
        }

        return warnings.ToArray();
    }

	public override IServerChore CreateServerChore(WorldObjects worldObjects, Match.Chores.ChoreSystem chores)
	{
        ServerLeakagePipe? pipe = null;
        foreach (var p in ChoreParts.FindParts<LeakagePipeObject>(EffectiveChoreId))
        {
            // The first part with a server pipe wins. Parts without one are skipped rather than
            // ending the search, and later parts are ignored.
            if (ChoreParts.TryGetServerObject(p, out ServerLeakagePipe candidate))
            {
                pipe = candidate;
                break;
            }
        }

        // A missing pipe is only logged, and the chore is still built with a null pipe, which
        // FixLeakageChore accepts through its fallback keys.
        if (pipe is null)
        {
            Log.Warn("Chores", $"Fix leakage chore '{EffectiveChoreId}' has no pipe; chore will never complete");
        }

        return new FixLeakageChore(Definition, pipe, chores);
    }
}
