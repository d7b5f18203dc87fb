/*
 * Only on a client, this creates a child audio player on the Sfx bus, loads two announcement
 * clips, and subscribes to the round rules' meeting and voting events so that each plays its clip.
 * The subscriptions are removed on exit if the rules object is still valid. A missing clip is
 * logged once when it is loaded, and again each time its playback is skipped.
 */
using ButlersMansion.Core.Logging;
using Godot;

namespace ButlersMansion.Match.Audio;

/// <summary>
/// Client-side 2D announcement player for meeting and voting round events.
/// </summary>
public partial class RoundAnnouncementAudio : MatchSystem
{
    private Rules.MurderRoundRules? _rules;
    private AudioStreamPlayer? _player;
    private AudioStream? _meetingAnnouncement;
    private AudioStream? _votingAnnouncement;

    [Export] public string MeetingAnnouncementPath { get; set; } = "res://assets/audio/sfx/voice/announcements/announcement_meeting_lapetus1.wav";
    [Export] public string VotingAnnouncementPath { get; set; } = "res://assets/audio/sfx/voice/announcements/announcement_voting_started_lapetus1.wav";
    [Export] public float VolumeDb { get; set; } = -25.0f;

    public override void _Ready()
    {
        // The server returns before creating the player or subscribing, so no handlers ever run
        // there.
        if (Services.Transport.IsServer)
        {
            SetProcess(false);
            return;
        }

        _player = new AudioStreamPlayer
        {
            Name = "RoundAnnouncementPlayer",
            VolumeDb = VolumeDb,
            Bus = Core.Settings.SettingsService.ResolveBus("Sfx")
        };
        AddChild(_player);

        _meetingAnnouncement = LoadAnnouncement(MeetingAnnouncementPath, "meeting");
        _votingAnnouncement = LoadAnnouncement(VotingAnnouncementPath, "voting");

        // Kept in a field so that _ExitTree unsubscribes from the same instance.
        _rules = Match.Rules;
        _rules.MeetingCalled += OnMeetingCalled;
        _rules.VotingOpened += OnVotingOpened;
    }

    public override void _ExitTree()
    {
        // The rules object may already be freed when this node leaves the tree.
        if (_rules != null && GodotObject.IsInstanceValid(_rules))
        {
            _rules.MeetingCalled -= OnMeetingCalled;
            _rules.VotingOpened -= OnVotingOpened;
        }

        _rules = null;
    }

    private void OnMeetingCalled()
    {
        PlayAnnouncement(_meetingAnnouncement, "meeting");
    }

    private void OnVotingOpened()
    {
        PlayAnnouncement(_votingAnnouncement, "voting");
    }

    private static AudioStream? LoadAnnouncement(string path, string label)
    {
        var stream = GD.Load<AudioStream>(path);
        if (stream == null)
            Log.Warn("RoundAudio", $"Could not load {label} announcement at '{path}'");
        return stream;
    }

    private void PlayAnnouncement(AudioStream? stream, string label)
    {
        if (stream == null)
        {
            Log.Warn("RoundAudio", $"Skipping {label} announcement because no audio stream is loaded");
            return;
        }

        // Handlers subscribe only after _player is assigned in _Ready, so it is non-null here.
        _player!.Stream = stream;
        // Reapplied so that a changed VolumeDb takes effect on the next clip.
        _player.VolumeDb = VolumeDb;
        // Stop then Play restarts from the beginning, cutting off any announcement still playing.
        _player.Stop();
        _player.Play();
    }
}
