/*
 * Editor-placed static body whose exported settings are turned into an obstruction profile by
 * AudioObstructionMaterials.Resolve. The profile is rebuilt on every read of ResolvedProfile or an
 * Effective* property. In the editor, the configuration warnings flag a missing voice-obstruction
 * layer bit, custom values out of range, and the lack of any CollisionShape3D descendant. Property
 * validation refreshes these warnings.
 */
using System.Collections.Generic;
using Godot;
using ButlersMansion.Game.Physics;

namespace ButlersMansion.Game.Audio;

/// <summary>
/// Authorable occluder for voice-chat audio. Belongs on physics layer 8 (<c>voice_obstruction</c>) and needs a
/// <see cref="CollisionShape3D"/> child to block audio rays.
/// </summary>
[Tool]
[GlobalClass]
public partial class AudioObstructor : StaticBody3D
{
    /// <summary>
    /// Upper bound shared by ClampCutoff and the range warnings, so the clamped values and the
    /// warnings agree.
    /// </summary>
    private const int MaxFilterCutoffHz = 23_999;

    [ExportGroup("Audio Occlusion")]
    [Export] public AudioObstructionMaterial MaterialPreset { get; set; } = AudioObstructionMaterial.Custom;
    /// <summary>
    /// These three values take effect only when MaterialPreset reaches Resolve's fallback arm, as
    /// Custom does.
    /// </summary>
    [Export] public float DbAttenuation { get; set; } = 6f;
    [Export] public int LowPassCutoffHz { get; set; } = 1500;
    [Export] public int HighPassCutoffHz { get; set; } = 0;

    public override void _Ready()
    {
        // Logs only at runtime, not while the scene is open in the editor.
        if (!Engine.IsEditorHint())
            ButlersMansion.Core.Logging.Log.Info("AudioObs", $"ready name={Name} pos={GlobalPosition} layer={CollisionLayer} viewport={GetViewport()?.Name} world={GetViewport()?.FindWorld3D()?.Space}");
    }

    public float EffectiveDbAttenuation => ResolvedProfile.DbAttenuation;
    public ushort EffectiveLowPassCutoffHz => ResolvedProfile.LowPassCutoffHz;
    public ushort EffectiveHighPassCutoffHz => ResolvedProfile.HighPassCutoffHz;
    /// <summary>
    /// Cutoffs are clamped before Resolve sees them: 30000 becomes 23999 and -5 becomes 0. A
    /// DbAttenuation of -3 becomes 0 inside Resolve.
    /// </summary>
    public AudioObstructionProfile ResolvedProfile => AudioObstructionMaterials.Resolve(
        MaterialPreset,
        DbAttenuation,
        ClampCutoff(LowPassCutoffHz),
        ClampCutoff(HighPassCutoffHz));

    public override string[] _GetConfigurationWarnings()
    {
        var warnings = new List<string>();

        // Bitmask test: passes if the voice-obstruction bit is set, whatever other layer bits are
        // set.
        if ((CollisionLayer & PhysicsLayers.VoiceObstruction) == 0u)
            warnings.Add($"AudioObstructor should be on physics layer {PhysicsLayers.VoiceObstructionLayerNumber} ({PhysicsLayers.VoiceObstructionLayerName}).");

        // Presets ignore these fields, so they are only checked for Custom.
        if (MaterialPreset == AudioObstructionMaterial.Custom)
        {
            if (!float.IsFinite(DbAttenuation) || DbAttenuation < 0f)
                warnings.Add("DbAttenuation should be a finite value greater than or equal to zero.");
            if (LowPassCutoffHz < 0 || LowPassCutoffHz > MaxFilterCutoffHz)
                warnings.Add($"LowPassCutoffHz should be between 0 and {MaxFilterCutoffHz} Hz.");
            if (HighPassCutoffHz < 0 || HighPassCutoffHz > MaxFilterCutoffHz)
                warnings.Add($"HighPassCutoffHz should be between 0 and {MaxFilterCutoffHz} Hz.");
            // A cutoff of 0 is treated here as a disabled filter, so the ordering check runs only
            // when both are positive.
            if (LowPassCutoffHz > 0 && HighPassCutoffHz > 0 && HighPassCutoffHz >= LowPassCutoffHz)
                warnings.Add("HighPassCutoffHz should stay below LowPassCutoffHz when both filters are enabled.");
        }

        if (!HasCollisionShape(this))
            warnings.Add("AudioObstructor needs a CollisionShape3D child to block audio rays.");

        return warnings.ToArray();
    }

    public override void _ValidateProperty(Godot.Collections.Dictionary property)
    {
        // Re-evaluates the warnings whenever the inspector validates a property, so edits show up
        // immediately.
        if (Engine.IsEditorHint())
            UpdateConfigurationWarnings();
    }

    /// <summary>
    /// Clamping before the cast keeps values in range. Without it, 70000 would wrap to 4464.
    /// </summary>
    private static ushort ClampCutoff(int cutoffHz) =>
        (ushort)Mathf.Clamp(cutoffHz, 0, MaxFilterCutoffHz);

    /// <summary>
    /// Searches depth first through all descendants, not only direct children, so a shape nested
    /// under another node also passes.
    /// </summary>
    private static bool HasCollisionShape(Node node)
    {
        foreach (var child in node.GetChildren())
        {
            if (child is CollisionShape3D)
                return true;
            if (HasCollisionShape(child))
                return true;
        }
        return false;
    }
}
