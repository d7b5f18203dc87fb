/*
 * Shows a round-result title card driven by a HUD state store. Bind subscribes Render to
 * ResultChanged, and Render compares each incoming IsActive flag with the previous one to choose
 * between playing the entrance, playing the exit, or only refreshing text. The dim rect and labels
 * are built in code during _Ready. Every animation runs through one shared tween field that is
 * killed before a new one starts, so an entrance and an exit never overlap, and the exit hides the
 * layer only after its fades finish.
 */
using Godot;
using ButlersMansion.UI.Match.State;

namespace ButlersMansion.UI.Match.Views;

/// <summary>
/// Round-end cinematic overlay. Sits on CanvasLayer 40 and runs a visual-only
/// reveal sequence: a dim fade behind, then a scale/fade title, subtitle, and flavour beats staggered
/// one after another.
///
/// All timings are constant so the cinematic reads consistently regardless of round outcome.
/// </summary>
public partial class RoundOutcomeOverlay : CanvasLayer
{
    // Timing windows (seconds).
    private const float EntranceDimDurationSec = 0.35f;
    /// <summary>
    /// The tween runs its steps in parallel, so each delay counts from the tween's start. For
    /// example, the subtitle fades from 0.55s to 0.95s and the flavour line from 0.85s to 1.25s,
    /// which makes the flavour line the last beat.
    /// </summary>
    private const float EntranceTitleDelaySec = 0.15f;
    private const float EntranceTitleDurationSec = 0.45f;
    private const float EntranceSubtitleDelaySec = 0.55f;
    private const float EntranceSubtitleDurationSec = 0.40f;
    private const float EntranceFlavorDelaySec = 0.85f;
    private const float EntranceFlavorDurationSec = 0.40f;
    /// <summary>
    /// The title starts at 125% size and shrinks to 1.0 while it fades in.
    /// </summary>
    private const float TitleScaleStart = 1.25f;
    private const float ExitDurationSec = 0.30f;
    private const float DimTargetAlpha = 0.72f;

    private MatchHudStateStore? _store;

    private Control? _root;
    private ColorRect? _dim;
    private Label? _titleLabel;
    private Label? _subtitleLabel;
    private Label? _flavorLabel;
    private Tween? _tween;
    /// <summary>
    /// Holds IsActive from the previous Render call, and Render's edge detection depends on it.
    /// </summary>
    private bool _wasActive;

    public override void _Ready()
    {
        Name = "RoundOutcomeCinematic";
        Layer = 40;
        Visible = false;
        BuildUi();
    }

    public override void _ExitTree()
    {
        Unbind();
        KillTween();
    }

    /// <summary>
    /// Calling Unbind first means rebinding, even to the same store, never leaves a duplicate
    /// handler. The immediate Render dereferences labels created in BuildUi, so Bind must be called
    /// after _Ready.
    /// </summary>
    public void Bind(MatchHudStateStore store)
    {
        Unbind();
        _store = store;
        store.ResultChanged += Render;
        Render(store.Result);
    }

    private void Unbind()
    {
        if (_store is null) return;
        _store.ResultChanged -= Render;
        _store = null;
    }

    private void Render(ResultHudState state)
    {
        // There are three cases: inactive to active plays the entrance, active to inactive plays
        // the exit, and active to active only updates text without restarting the animation.
        // Inactive to inactive does nothing.
        if (state.IsActive && !_wasActive)
        {
            // Fresh activation: set content before the entrance tween so the first frames are correct.
            ApplyContent(state);
            PlayEntrance();
        }
        else if (!state.IsActive && _wasActive)
        {
            PlayExit();
        }
        else if (state.IsActive)
        {
            ApplyContent(state);
        }
        _wasActive = state.IsActive;
    }

    private void ApplyContent(ResultHudState state)
    {
        _titleLabel!.Text = state.TitleText;
        _titleLabel.AddThemeColorOverride("font_color", state.AccentColor);
        _subtitleLabel!.Text = state.SubtitleText;
        _flavorLabel!.Text = state.FlavorText;
        // An empty or whitespace flavour text hides the label, and VBoxContainer skips hidden
        // children when laying out.
        _flavorLabel.Visible = !string.IsNullOrWhiteSpace(state.FlavorText);
    }

    private void PlayEntrance()
    {
        // Killing the tween stops any running exit, whose final callback would otherwise hide the
        // layer partway through the entrance.
        KillTween();
        Visible = true;

        // Reset starting visual state before tweening so a fast round-end doesn't flash a full-opacity frame.
        _dim!.Color = new Color(_dim.Color.R, _dim.Color.G, _dim.Color.B, 0f);
        _titleLabel!.Modulate = new Color(1f, 1f, 1f, 0f);
        // Centring the pivot makes the scale shrink toward the middle of the label rather than its
        // top-left corner.
        _titleLabel.PivotOffset = _titleLabel.Size / 2f;
        _titleLabel.Scale = new Vector2(TitleScaleStart, TitleScaleStart);
        _subtitleLabel!.Modulate = new Color(1f, 1f, 1f, 0f);
        _flavorLabel!.Modulate = new Color(1f, 1f, 1f, 0f);

        // SetParallel(true) starts every TweenProperty together, so the staggering comes entirely
        // from SetDelay.
        _tween = CreateTween().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic).SetParallel(true);
        _tween.TweenProperty(_dim, "color:a", DimTargetAlpha, EntranceDimDurationSec);
        _tween.TweenProperty(_titleLabel, "modulate:a", 1f, EntranceTitleDurationSec).SetDelay(EntranceTitleDelaySec);
        _tween.TweenProperty(_titleLabel, "scale", Vector2.One, EntranceTitleDurationSec).SetDelay(EntranceTitleDelaySec);
        _tween.TweenProperty(_subtitleLabel, "modulate:a", 1f, EntranceSubtitleDurationSec).SetDelay(EntranceSubtitleDelaySec);
        _tween.TweenProperty(_flavorLabel, "modulate:a", 1f, EntranceFlavorDurationSec).SetDelay(EntranceFlavorDelaySec);
    }

    private void PlayExit()
    {
        KillTween();

        _tween = CreateTween().SetEase(Tween.EaseType.In).SetTrans(Tween.TransitionType.Cubic).SetParallel(true);
        _tween.TweenProperty(_dim, "color:a", 0f, ExitDurationSec);
        _tween.TweenProperty(_titleLabel, "modulate:a", 0f, ExitDurationSec);
        _tween.TweenProperty(_subtitleLabel, "modulate:a", 0f, ExitDurationSec);
        _tween.TweenProperty(_flavorLabel, "modulate:a", 0f, ExitDurationSec);
        // Chain makes the hide callback wait until all the parallel fades are done, which is about
        // 0.30s after the exit starts.
        _tween.Chain().TweenCallback(Callable.From(() => Visible = false));
    }

    private void KillTween()
    {
        // The IsValid check guards against a tween that has already finished or been freed.
        if (_tween is not null && _tween.IsValid()) _tween.Kill();
        _tween = null;
    }

    private void BuildUi()
    {
        // Every control uses MouseFilter Ignore so the full-screen overlay never swallows clicks
        // meant for the UI beneath it.
        _root = new Control { Name = "Root", MouseFilter = Control.MouseFilterEnum.Ignore };
        _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_root);

        _dim = new ColorRect { Name = "Dim", Color = new Color(0f, 0f, 0f, 0f), MouseFilter = Control.MouseFilterEnum.Ignore };
        _dim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(_dim);

        var center = new CenterContainer { Name = "Center", MouseFilter = Control.MouseFilterEnum.Ignore };
        center.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(center);

        var stack = new VBoxContainer
        {
            Name = "Stack",
            CustomMinimumSize = new Vector2(640, 0),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        stack.AddThemeConstantOverride("separation", 18);
        center.AddChild(stack);

        _titleLabel = new Label { Name = "Title", HorizontalAlignment = HorizontalAlignment.Center, MouseFilter = Control.MouseFilterEnum.Ignore };
        _titleLabel.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 1f));
        _titleLabel.AddThemeConstantOverride("outline_size", 6);
        _titleLabel.AddThemeFontSizeOverride("font_size", 64);
        // Recentres the pivot whenever new text resizes the title, so the entrance scale stays
        // centred.
        _titleLabel.Resized += OnTitleResized;
        stack.AddChild(_titleLabel);

        _subtitleLabel = new Label { Name = "Subtitle", HorizontalAlignment = HorizontalAlignment.Center, MouseFilter = Control.MouseFilterEnum.Ignore };
        _subtitleLabel.AddThemeColorOverride("font_color", new Color(0.92f, 0.88f, 0.78f, 1f));
        _subtitleLabel.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 1f));
        _subtitleLabel.AddThemeConstantOverride("outline_size", 4);
        _subtitleLabel.AddThemeFontSizeOverride("font_size", 24);
        stack.AddChild(_subtitleLabel);

        _flavorLabel = new Label
        {
            Name = "Flavor",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _flavorLabel.AddThemeColorOverride("font_color", new Color(0.78f, 0.71f, 0.58f, 0.9f));
        _flavorLabel.AddThemeFontSizeOverride("font_size", 16);
        stack.AddChild(_flavorLabel);
    }

    private void OnTitleResized()
    {
        _titleLabel!.PivotOffset = _titleLabel.Size / 2f;
    }
}
