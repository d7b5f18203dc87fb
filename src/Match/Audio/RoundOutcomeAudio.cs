/*
 * Plays one sound when a round ends, chosen by whether the local player won, lost or watched as a
 * spectator. On the server, _Ready turns off processing and returns before creating the player or
 * subscribing, so nothing plays there. On clients, it creates a player on the resolved Sfx bus and
 * loads the three clips once. It then subscribes to the rules' RoundEnded event, and _ExitTree
 * unsubscribes. A blank path or failed load leaves that clip null, and its outcome is skipped with
 * a warning.
 */
using ButlersMansion.Core.Logging;
using ButlersMansion.Core.Settings;
using ButlersMansion.Match.Rules;
using ButlersMansion.Match.Rules.State;
using ButlersMansion.UI.Match.State;
using Godot;

namespace ButlersMansion.Match.Audio;

/// <summary>
/// Match-local one-shot player for the round outcome stingers. Runs on clients only and
/// unsubscribes from the round rules when it leaves the tree.
/// </summary>
public partial class RoundOutcomeAudio : MatchSystem
{
    /// <summary>
    /// Kept so _ExitTree detaches from the same rules instance it subscribed to. It stays null on
    /// the server.
    /// </summary>
    MurderRoundRules? _rules;
    AudioStreamPlayer? _player;
    AudioStream? _winClip;
    AudioStream? _loseClip;
    AudioStream? _spectatorClip;

    [Export] public string WinClipPath { get; set; } =
        "res://assets/audio/sfx/ui_misc/mansion_ui_select_brass_latch_01.wav";

    [Export] public string LoseClipPath { get; set; } =
        "res://assets/audio/sfx/ui_misc/mansion_ui_denied_locked_knob_01.wav";

    [Export] public string SpectatorClipPath { get; set; } =
        "res://assets/audio/sfx/ui_misc/mansion_ui_back_paper_fold_02.wav";

    [Export] public float VolumeDb { get; set; } = -8.0f;

    public override void _Ready()
    {
        if (Services.Transport.IsServer)
        {
            SetProcess(false);
            return;
        }

        _player = new AudioStreamPlayer
        {
            Name = "RoundOutcomePlayer",
            VolumeDb = VolumeDb,
            Bus = SettingsService.ResolveBus("Sfx"),
        };
        AddChild(_player);

        _winClip = LoadClip(WinClipPath, "win");
        _loseClip = LoadClip(LoseClipPath, "lose");
        _spectatorClip = LoadClip(SpectatorClipPath, "spectator");

        _rules = Match.Rules;
        _rules.RoundEnded += OnRoundEnded;
    }

    public override void _ExitTree()
    {
        // The validity check avoids touching a rules node already freed during teardown.
        if (_rules is not null && GodotObject.IsInstanceValid(_rules))
            _rules.RoundEnded -= OnRoundEnded;

        _rules = null;
    }

    void OnRoundEnded(RoundWinner winner)
    {
        // Any outcome kind other than the three handled maps to a null stream labelled none, which
        // only logs a warning.
        var outcome = MatchHudProjection.ResolveOutcomeKind(Match.Players.MyRole, winner);
        var (stream, label) = outcome switch
        {
            RoundOutcomeKind.Won => (_winClip, "win"),
            RoundOutcomeKind.Lost => (_loseClip, "lose"),
            RoundOutcomeKind.Spectator => (_spectatorClip, "spectator"),
            _ => ((AudioStream?)null, "none"),
        };

        PlayClip(stream, label);
    }

    static AudioStream? LoadClip(string path, string label)
    {
        // A blank path yields null silently. Only a failed load is warned about.
        if (string.IsNullOrWhiteSpace(path))
            return null;

        var clip = GD.Load<AudioStream>(path);
        if (clip is null)
            Log.Warn(nameof(RoundOutcomeAudio), $"Could not load {label} clip at '{path}'");

        return clip;
    }

    void PlayClip(AudioStream? stream, string label)
    {
        if (stream is null)
        {
            Log.Warn(nameof(RoundOutcomeAudio), $"Skipping {label} outcome stinger because no audio stream is loaded");
            return;
        }

        // Non-null here because OnRoundEnded is subscribed only after the player is created.
        _player!.Stream = stream;
        // Reapplied on every play, so VolumeDb changes made after _Ready take effect.
        _player.VolumeDb = VolumeDb;
        // Stopping first restarts the stinger from the beginning if the previous one is still
        // playing.
        _player.Stop();
        _player.Play();
    }
}
