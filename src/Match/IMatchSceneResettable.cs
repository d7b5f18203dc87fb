namespace ButlersMansion.Match;

/// <summary>
/// A match-lifetime component whose authority state must be cleared for both fresh match
/// recreation and an in-place match-scene transition. Fresh-match preparation uses
/// <see cref="MatchLifecycleResetOrder.PrepareEvidence"/> through
/// <see cref="MatchLifecycleResetOrder.PrepareVoice"/>. Scene transitions use
/// <see cref="MatchLifecycleResetOrder.SceneTransforms"/> through
/// <see cref="MatchLifecycleResetOrder.SceneBodyPresentation"/>. Keep this registry orthogonal to
/// <see cref="IMatchTickable"/>: presentation-only components can reset without becoming
/// authority. Scene presentation/networking resets may overlap; command and rules resets must keep
/// their relative order when they can touch the same state.
/// </summary>
public interface IMatchSceneResettable
{
    int SceneResetOrder { get; }

    void ResetForSceneSwap();
}

/// <summary>
/// Each group is its own sequence: Prepare runs from 5 to 60 and Scene from 0 to 60, so a value may
/// repeat across groups.
/// </summary>
public static class MatchLifecycleResetOrder
{
    /// <summary>
    /// Set to 10 so that it runs after PrepareEvidence (5), despite being declared first.
    /// </summary>
    public const int PrepareRules = 10;
    /// <summary>
    /// Set to 5, the lowest value in the Prepare group, so evidence is cleared before rules.
    /// </summary>
    public const int PrepareEvidence = 5;
    public const int PrepareWorldObjects = 20;
    public const int PrepareInventory = 30;
    public const int PrepareChores = 40;
    public const int PrepareFootsteps = 50;
    public const int PrepareVoice = 60;

    /// <summary>
    /// Set to 0, so transforms are reset before every other scene reset.
    /// </summary>
    public const int SceneTransforms = 0;
    public const int SceneAudioPropagation = 5;
    public const int SceneVoice = 10;
    public const int SceneFootsteps = 20;
    public const int SceneWorldObjects = 30;
    public const int SceneInventory = 40;
    /// <summary>
    /// Set to 45 so that loot spawns are reset between inventory (40) and chores (50).
    /// </summary>
    public const int SceneLootSpawns = 45;
    public const int SceneChores = 50;
    /// <summary>
    /// Set to 60, the last scene reset, after the state that body presentation can read.
    /// </summary>
    public const int SceneBodyPresentation = 60;
}
