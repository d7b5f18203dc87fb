using ButlersMansion.Match.Actions;

namespace ButlersMansion.Match.Rules.State;

/// <summary>Evidence that a specific body exists, who killed them, when, and how.</summary>
internal sealed class BodyEvidenceEntry
{
    public int BodyId { get; set; }
    public int VictimPeerId { get; set; }
    public int KillerPeerId { get; set; }
    public DeathCause DeathCause { get; set; }
    public ulong KilledAtServerTick { get; set; }
    /// <summary>
    /// Milliseconds since the round began; the inspection summary reports it floored to whole
    /// seconds.
    /// </summary>
    public uint KilledAtRoundMs { get; set; }
}
