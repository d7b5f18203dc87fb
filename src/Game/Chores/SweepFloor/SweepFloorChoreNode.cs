/*
 * Defines the "sweep_floor" cleaning chore as a scene node, checks the SweepZoneObject parts
 * authored for it, and builds the server chore from them. ValidateChore reports errors against
 * WorldObjects, while _GetConfigurationWarnings gives editor warnings from the node's descendants
 * only. CreateServerChore pairs each usable zone's key with its registered ServerSweepZone and
 * passes the list to SweepFloorChore.
 */
using Godot;
using ButlersMansion.Core.Logging;
using ButlersMansion.Match.Chores;
using ButlersMansion.Match.World;
using System.Collections.Generic;

namespace ButlersMansion.Game.Chores.SweepFloor;

[Tool, GlobalClass]
public partial class SweepFloorChoreNode : ChoreSourceNode3D
{
	public SweepFloorChoreNode()
	{
		Difficulty = 2;
		EstimatedSeconds = 20f;
	}

	protected override string DefinitionId => "sweep_floor";
	protected override ChoreCategory Category => ChoreCategory.Cleaning;
	protected override string[] RequiredCapabilities => new[] { "broom" };

	public override ChoreValidationResult ValidateChore(WorldObjects worldObjects)
	{
		var errors = new List<string>();
		var warnings = new List<string>();
		var usedKeys = new HashSet<string>();
		var zoneCount = 0;
		ChoreSceneQuery.AddDisplayNameFallbackWarning(DisplayName, warnings);
		var expectedChoreId = EffectiveChoreId;

		// The first pass looks only at descendants; the second finds parts by chore id, so zones
		// are counted by id rather than by tree position.
		foreach (var zone in ChoreSceneQuery.Descendants<SweepZoneObject>(this))
		{
			if (zone.EffectiveChoreId != expectedChoreId)
				errors.Add($"Sweep zone '{zone.EffectiveObjectId}' points at ChoreId '{zone.EffectiveChoreId}'");
		}

		foreach (var zone in ChoreParts.FindParts<SweepZoneObject>(expectedChoreId))
		{
			zoneCount++;
			// The server lookup runs only when the key passes the required and unique check, so
			// one bad key yields one error, not two.
			if (ChoreAuthoringValidation.TryAddRequiredUniqueKey($"Sweep zone '{zone.EffectiveObjectId}'", "ZoneKey", zone.ZoneKey, usedKeys, errors)
				&& !ChoreParts.TryGetServerObject<ServerSweepZone>(zone, out _))
				errors.Add($"Sweep zone '{zone.EffectiveObjectId}' is missing in WorldObjects");
		}

		if (zoneCount == 0)
			errors.Add("Sweep chore has no SweepZoneObject children");

		return ChoreValidationResult.From(errors, warnings);
	}

	public override string[] _GetConfigurationWarnings()
	{
		var warnings = new List<string>(base._GetConfigurationWarnings());
		var usedZoneKeys = new HashSet<string>();
		var zoneCount = 0;
		foreach (var zone in ChoreSceneQuery.Descendants<SweepZoneObject>(this))
		{
			zoneCount++;
			if (zone.EffectiveChoreId != EffectiveChoreId)
				warnings.Add($"Zone '{zone.Name}' points at ChoreId '{zone.EffectiveChoreId}' instead of this chore.");
			// A blank key skips the stable-id and duplicate checks, so blank keys never show up as
			// duplicates.
			if (string.IsNullOrWhiteSpace(zone.ZoneKey))
			{
				warnings.Add($"Zone '{zone.Name}' needs a ZoneKey.");
				continue;
			}

			foreach (var error in ChoreAuthoringValidation.ValidateStableId(nameof(zone.ZoneKey), zone.ZoneKey))
				warnings.Add($"Zone '{zone.Name}': {error}");

			// Add returns false on a repeat: two zones keyed "hall" give one warning, raised on
			// the second.
			if (!usedZoneKeys.Add(zone.ZoneKey))
				warnings.Add($"Duplicate ZoneKey '{zone.ZoneKey}'.");
		}
		if (zoneCount == 0)
			warnings.Add("Sweep floor chore needs at least one SweepZoneObject child.");
		return warnings.ToArray();
	}

	public override IServerChore CreateServerChore(WorldObjects worldObjects, ChoreSystem chores)
	{
		var zones = new List<KeyValuePair<string, ServerSweepZone>>();
		var expectedChoreId = EffectiveChoreId;
		// Here a blank key or missing server object only logs a warning and skips the zone, so the
		// chore can be built with fewer zones, even none.
		foreach (var zone in ChoreParts.FindParts<SweepZoneObject>(expectedChoreId))
		{
			if (string.IsNullOrWhiteSpace(zone.ZoneKey))
			{
				Log.Warn("Chores", $"Sweep zone '{zone.EffectiveObjectId}' has empty ZoneKey; skipping");
				continue;
			}
			if (!ChoreParts.TryGetServerObject<ServerSweepZone>(zone, out var server))
			{
				Log.Warn("Chores", $"Sweep zone '{zone.EffectiveObjectId}' missing in WorldObjects; skipping");
				continue;
			}
			zones.Add(new KeyValuePair<string, ServerSweepZone>(zone.ZoneKey, server));
		}
		return new SweepFloorChore(Definition, zones, chores);
	}
}
