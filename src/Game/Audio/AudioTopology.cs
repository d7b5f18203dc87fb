/*
 * Immutable value records for audio topology: obstruction and junction profiles pair a decibel
 * amount with low-pass and high-pass cutoffs in hertz, and junction descriptors attach a profile,
 * position and maximum link distance to an id.
 */
using Godot;

namespace ButlersMansion.Game.Audio;

public readonly record struct AudioObstructionProfile(float DbAttenuation, ushort LowPassCutoffHz, ushort HighPassCutoffHz);

public readonly record struct AudioJunctionAcousticProfile(float DbLoss, ushort LowPassCutoffHz, ushort HighPassCutoffHz);

public readonly record struct AudioJunctionDescriptor(
    string Id,
    string DisplayName,
    string ZoneId,
    Vector3 Position,
    float MaxLinkDistance,
    AudioJunctionAcousticProfile Profile)
{
    /// <summary>
    /// Convenience overload for junctions without a zone; it chains to the primary constructor with
    /// ZoneId set to string.Empty.
    /// </summary>
    public AudioJunctionDescriptor(
        string Id,
        string DisplayName,
        Vector3 Position,
        float MaxLinkDistance,
        AudioJunctionAcousticProfile Profile)
        : this(Id, DisplayName, string.Empty, Position, MaxLinkDistance, Profile)
    {
    }
}
