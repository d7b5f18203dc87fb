/*
 * Maps an obstruction material to a fixed attenuation and filter profile, or builds one from
 * caller-supplied values for unlisted materials. AudioObstructor calls it each time its resolved
 * profile is read.
 */
using System;

namespace ButlersMansion.Game.Audio;

public static class AudioObstructionMaterials
{
    /// <summary>
    /// Each named preset ignores the three custom arguments. Any other value, including Custom,
    /// takes the fallback arm: NaN or infinite attenuation becomes 0, negative attenuation is
    /// raised to 0 (so -4 becomes 0), and the cutoffs pass through unchanged.
    /// </summary>
    public static AudioObstructionProfile Resolve(
        AudioObstructionMaterial material,
        float customDbAttenuation,
        ushort customLowPassCutoffHz,
        ushort customHighPassCutoffHz) => material switch
    {
        AudioObstructionMaterial.Curtain => new AudioObstructionProfile(3f, 4500, 0),
        AudioObstructionMaterial.ThinDoor => new AudioObstructionProfile(10f, 2200, 80),
        AudioObstructionMaterial.HeavyDoor => new AudioObstructionProfile(18f, 900, 120),
        AudioObstructionMaterial.Glass => new AudioObstructionProfile(8f, 3500, 0),
        AudioObstructionMaterial.InteriorWall => new AudioObstructionProfile(14f, 1200, 100),
        AudioObstructionMaterial.ExteriorWall => new AudioObstructionProfile(24f, 700, 180),
        AudioObstructionMaterial.FloorCeiling => new AudioObstructionProfile(30f, 650, 220),
        _ => new AudioObstructionProfile(
            float.IsFinite(customDbAttenuation) ? MathF.Max(0f, customDbAttenuation) : 0f,
            customLowPassCutoffHz,
            customHighPassCutoffHz),
    };
}
