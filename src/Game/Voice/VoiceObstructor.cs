using Godot;

namespace ButlersMansion.Game.Voice;

/// <summary>
/// Attach to StaticBody3D collision shapes (walls, doors, floors) between a
/// player and the remote player they're listening to.
///
/// Example values per type:
///   Air-gap / double door:  DbAttenuation=6,  LowPassCutoffHz=1500
///   Thin wall / door:       DbAttenuation=12, LowPassCutoffHz=800
///   Full concrete wall:     DbAttenuation=24, LowPassCutoffHz=200
/// </summary>
public partial class VoiceObstructor : StaticBody3D
{
    // How much a voice passing through this obstruction is attenuated (dB)
    // and the low-pass cutoff (Hz) that muffles it.
    [Export] public float DbAttenuation { get; set; } = 6.0f;
    /// <summary>
    /// Stored as ushort, so the editor cannot set a negative cutoff and values stop at 65535 Hz; a
    /// lower cutoff muffles the voice more, as in the concrete-wall example.
    /// </summary>
    [Export] public ushort LowPassCutoffHz { get; set; } = 1500;
}
