using System;
using Godot;
using ButlersMansion.Core.Settings;

namespace ButlersMansion.UI.Settings;

/// <summary>
/// Settings-overlay headphone orientation test. A plucked tone orbits around your
/// head (one full circle per fixed 5.5 s lap) while a matching dot orbits in a
/// head-space disc, so you can tell at a glance whether the sound arrives at the ear
/// you expect. The sound rides the resolved Master bus on purpose, so it passes through
/// the same bus effects as the game audio.
///
/// The position is rendered as an equal-power left/right pan, with the level dipping
/// slightly as the source moves behind the head.
/// </summary>
internal sealed partial class HeadphoneStereoTest : VBoxContainer
{
    // --- Format: a 5.5-second lap gives the ear enough angular motion to judge it ---
    private const float OrbitPeriodSeconds = 5.5f;
    private const float FeatureToneHz = 384.0f;

    // One pluck per period: a short smooth attack, then a decay to silence before the next pluck.
    private const float PulsePeriodSeconds = 0.62f;
    private const float PulseAttackSeconds = 0.05f;
    private const float PulseDecaySeconds = 0.40f;

    private const float BaseAmplitude = 0.30f;
    private const float GeneratorBufferSeconds = 0.12f;

    // --- Scene ---
    private Button _testButton;
    private HeadphoneStereoField _field;
    private Label _statusLabel;

    // --- Audio ---
    private AudioStreamPlayer _player;
    private AudioStreamGeneratorPlayback _playback;
    private float _sampleRate = 44100.0f;
    private double _carrierPhase;
    private double _pulseTime;
    private double _vizPulseTime;

    // --- State ---
    private double _orbitAngle;
    private bool _playing;

    public override void _Ready()
    {
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        AddThemeConstantOverride("separation", 6);

        // The generator runs at the mixer's own rate, and carrierStep and delta use this same
        // value.
        _sampleRate = AudioServer.GetMixRate();
        BuildUi();
        BuildAudio();
        SetProcess(false);
        RenderState();
    }

    public override void _ExitTree()
    {
        // Disconnects the handler added in BuildUi before the node leaves the tree.
        if (GodotObject.IsInstanceValid(_testButton))
        {
            _testButton.Pressed -= OnTestButtonPressed;
        }

        _playing = false;
        // Clearing the playback makes FillBuffer a no-op after exit.
        _playback = null;

        if (GodotObject.IsInstanceValid(_player))
        {
            _player.Stop();
        }
    }

    public override void _Process(double delta)
    {
        // Nothing here runs with the test off (SetProcess gates it).
        if (!_playing)
        {
            return;
        }

        // If the settings panel is hidden while playing, the test stops, so the tone never plays
        // unseen.
        if (!IsVisibleInTree())
        {
            StopTest();
            return;
        }

        // One lap every 5.5 s; at 60 fps each frame adds about 0.019 rad.
        _orbitAngle = Wrap(_orbitAngle + Mathf.Tau * delta / OrbitPeriodSeconds, Mathf.Tau);
        // The dot's pulse runs on frame time, apart from the audio pulse clock, so it tracks the
        // pluck only approximately.
        _vizPulseTime = Wrap(_vizPulseTime + delta, PulsePeriodSeconds);

        // Sin of the orbit angle is the left/right component: 0 at front and back, +1 at the right
        // ear, −1 at the left.
        var pan = (float)Math.Sin(_orbitAngle);
        // Cos is 1 in front and −1 behind, so level runs from 1.0 at the front down to 0.74
        // directly behind the head.
        var level = 0.74f + (0.26f * ((float)Math.Cos(_orbitAngle) * 0.5f + 0.5f));
        // Equal-power pan: t runs 0 to π/2, and cos²t + sin²t = 1, so total power stays level as
        // the tone moves. At angle 0, pan = 0 and t = π/4, so each ear gets 0.707 × level. At angle
        // π/2, t = π/2, so the tone is fully right.
        var t = ((pan * 0.5f) + 0.5f) * (Mathf.Pi * 0.5f);
        var gainLeft = (float)Math.Cos(t) * level;
        var gainRight = (float)Math.Sin(t) * level;

        FillBuffer(gainLeft, gainRight);
        _field.UpdateState((float)_orbitAngle, (float)PulseEnvelope(_vizPulseTime), true);
    }

    private void BuildUi()
    {
        var heading = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        heading.AddThemeConstantOverride("separation", 8);
        AddChild(heading);
        heading.AddChild(new Label
        {
            Text = "Headphone Test",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter
        });
        _testButton = new Button
        {
            Name = "HeadphoneTestButton",
            Text = "▶"
        };
        _testButton.Pressed += OnTestButtonPressed;
        SettingsUiHelpers.ConfigureCompactToggleButton(
            _testButton,
            "Play a tone that circles your head to check left/right balance");
        heading.AddChild(_testButton);

        _field = new HeadphoneStereoField
        {
            CustomMinimumSize = new Vector2(0.0f, 196.0f),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        AddChild(_field);

        _statusLabel = new Label
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        _statusLabel.AddThemeFontSizeOverride("font_size", 12);
        _statusLabel.AddThemeColorOverride("font_color", new Color(0.78f, 0.71f, 0.58f, 0.92f));
        AddChild(_statusLabel);
    }

    private void BuildAudio()
    {
        _player = new AudioStreamPlayer
        {
            Name = "HeadphoneStereoTestPlayer",
            Bus = SettingsService.ResolveBus("Master"),
            Stream = new AudioStreamGenerator
            {
                MixRate = _sampleRate,
                BufferLength = GeneratorBufferSeconds
            }
        };
        AddChild(_player);
    }

    private void OnTestButtonPressed()
    {
        if (_playing)
        {
            StopTest();
            return;
        }

        StartTest();
    }

    private void StartTest()
    {
        if (_playing)
        {
            return;
        }

        _carrierPhase = 0.0;
        _pulseTime = 0.0;
        _vizPulseTime = 0.0;
        _orbitAngle = 0.0;

        // The generator playback is read only after Play.
        _player.Play();
        _playback = _player.GetStreamPlayback() as AudioStreamGeneratorPlayback;

        // Without a generator playback nothing can be pushed, so the player is stopped and the
        // test stays off.
        if (_playback == null)
        {
            _player.Stop();
            SetStatus("Stereo test is unavailable on this audio device.");
            return;
        }

        _playing = true;
        SetProcess(true);
        _field.UpdateState(0.0f, 0.0f, true);
        RenderState();
    }

    private void StopTest()
    {
        _playing = false;
        _playback = null;
        SetProcess(false);

        if (GodotObject.IsInstanceValid(_player))
        {
            _player.Stop();
        }

        if (GodotObject.IsInstanceValid(_field))
        {
            // The dot keeps its last angle but shows no pulse while stopped.
            _field.UpdateState((float)_orbitAngle, 0.0f, false);
        }

        RenderState();
    }

    private void FillBuffer(float gainLeft, float gainRight)
    {
        if (_playback == null)
        {
            return;
        }

        // Only the free frames are filled, and the whole chunk uses the pan gains from this frame.
        // At 44100 Hz, the 0.12 s buffer holds about 5292 frames.
        var framesAvailable = _playback.GetFramesAvailable();
        if (framesAvailable <= 0)
        {
            return;
        }

        // A fundamental with a quiet second harmonic, shaped by one pluck per pulse period.
        var carrierStep = Mathf.Tau * FeatureToneHz / _sampleRate;
        var delta = 1.0 / _sampleRate;

        for (var frame = 0; frame < framesAvailable; frame++)
        {
            // Pulse time and carrier phase advance per sample, so the pluck stays sample-accurate
            // however many frames a call pushes.
            _pulseTime = Wrap(_pulseTime + delta, PulsePeriodSeconds);
            _carrierPhase = Wrap(_carrierPhase + carrierStep, Mathf.Tau);

            var envelope = PulseEnvelope(_pulseTime);
            // The harmonic weights sum to 1.0, so the peak stays at or below BaseAmplitude (0.30)
            // before the pan gains apply.
            var sample = (float)((Math.Sin(_carrierPhase) * 0.82 + Math.Sin(_carrierPhase * 2.0) * 0.18) * envelope) * BaseAmplitude;

            _playback.PushFrame(new Vector2(sample * gainLeft, sample * gainRight));
        }
    }

    private void RenderState()
    {
        if (GodotObject.IsInstanceValid(_testButton))
        {
            _testButton.Text = _playing ? "■" : "▶";
            _testButton.TooltipText = _playing ? "Stop the headphone test" : "Play a tone that circles your head to check left/right balance";
        }

        SetStatus(_playing
            ? "Playing — the tone should track the dot as it circles your head."
            : "Plays a tone that circles your head so you can check your left/right balance.");
    }

    private void SetStatus(string text)
    {
        if (GodotObject.IsInstanceValid(_statusLabel))
        {
            _statusLabel.Text = text;
        }
    }

    /// <summary>
    /// One pluck: a smoothstep attack (0 → 1) over <see cref="PulseAttackSeconds"/>, then a
    /// power-curve decay to silence over <see cref="PulseDecaySeconds"/>, silent afterwards.
    /// Returns its envelope at <paramref name="time"/> (seconds since the pluck's onset).
    /// </summary>
    private static double PulseEnvelope(double time)
    {
        // Smoothstep 3a² − 2a³ rises from 0 to 1 with zero slope at both ends, so the onset has no
        // click.
        if (time < PulseAttackSeconds)
        {
            var attack = time / PulseAttackSeconds;
            return attack * attack * (3.0 - (2.0 * attack));
        }

        // The decay ends at 0.45 s. The rest of the 0.62 s period is silent. Example: at 0.25 s,
        // decay = 0.5 and the envelope is 0.5^1.7 ≈ 0.31.
        if (time < PulseAttackSeconds + PulseDecaySeconds)
        {
            var decay = (time - PulseAttackSeconds) / PulseDecaySeconds;
            return Math.Pow(1.0 - decay, 1.7);
        }

        return 0.0;
    }

    /// <summary>
    /// The inputs here only grow from zero, so the remainder stays in [0, period).
    /// </summary>
    private static double Wrap(double value, double period) => value % period;
}
