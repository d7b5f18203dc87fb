/*
 * Marks a 3D node as an acoustic zone. It exports ZoneId for the editor, warns there while the id
 * is blank, and converts itself into an AudioZoneDescriptor.
 */
using System.Collections.Generic;
using ButlersMansion.Game.World;
using Godot;

namespace ButlersMansion.Game.Audio;

[Tool]
[GlobalClass]
public partial class AudioZone : Node3D
{
    [Export(PropertyHint.None)]
    [ExportGroup("Audio Zone", "")]
    public string ZoneId { get; set; } = string.Empty;

    public AudioZoneDescriptor ToDescriptor()
    {
        // A null ZoneId becomes empty and surrounding whitespace is trimmed.
        return new AudioZoneDescriptor((string)GetPath(), (string)Name, ZoneId?.Trim() ?? string.Empty);
    }

    public override string[] _GetConfigurationWarnings()
    {
        List<string> warnings = [];
        if (string.IsNullOrWhiteSpace(ZoneId))
            warnings.Add("ZoneId should identify the acoustic room or area.");
        return warnings.ToArray();
    }

    public override void _ValidateProperty(Godot.Collections.Dictionary property)
    {
        // Refreshing in the editor makes the blank-ZoneId warning follow property edits.
        if (Engine.IsEditorHint())
            UpdateConfigurationWarnings();
    }
}
