/*
 * Builds a center-screen interaction prompt in code and animates it: a target name above a row
 * with a keycap and a verb, plus a fixed "+" crosshair. _Ready builds the node tree once. Each
 * Render call compares the incoming interaction fields with a signature cached from the previous
 * call, then picks one animation: an entrance when the prompt first appears, a flash when a hold
 * reaches completion, a pulse when the key, verb or target text changes, or a fade-out when it
 * disappears. Hold progress is drawn as a fill rising from the keycap's bottom. Sounds play only
 * after Configure supplies a sound deck.
 */
using ButlersMansion.UI.Audio;
using ButlersMansion.UI.Match.State;
using Godot;

namespace ButlersMansion.UI.Match.Hud.Interaction;

/// <summary>
/// Center-screen inspect hint: Roblox-style action text under a small keycap,
/// plus a fixed crosshair marker. Driven by ActionHudState.Interaction only.
/// </summary>
public sealed partial class InteractionPromptHudView : Control
{
    // Base layout (relative to the crosshair anchor at screen center).
    private const float BasePromptOffsetTop = 16f;
    /// <summary>
    /// Offsets are measured from the center of this full-rect control, so the prompt box spans from
    /// 16 to 110 pixels below the crosshair.
    /// </summary>
    private const float BasePromptOffsetBottom = 110f;
    /// <summary>
    /// On show the prompt starts 8 pixels lower and rises into place. On hide it drifts up by half
    /// this amount, 4 pixels.
    /// </summary>
    private const float SlideAmount = 8f;
    private const float KeycapSize = 30f;

    // Animation durations (seconds).
    private const float ShowDuration = 0.18f;
    private const float HideDuration = 0.12f;
    /// <summary>
    /// Pulse and flash run their two steps one after the other, so a pulse lasts 0.07 + 0.13 = 0.20
    /// s and a flash lasts 0.08 + 0.20 = 0.28 s.
    /// </summary>
    private const float PulseInDuration = 0.07f;
    private const float PulseOutDuration = 0.13f;
    private const float FlashInDuration = 0.08f;
    private const float FlashOutDuration = 0.20f;

    // Sound volumes (dB).
    private const float HoverSoundVolumeDb = 0f;
    private const float PulseSoundVolumeDb = -4f;
    private const float CompleteSoundVolumeDb = -6f;

    // Cached signature to detect value changes for pulse animation.
    private string _lastKey = string.Empty;
    private string _lastVerb = string.Empty;
    private string _lastTarget = string.Empty;

    // Color palette.
    private static readonly Color VerbColor = new(0.96f, 0.90f, 0.76f, 1f);
    private static readonly Color TargetColor = new(0.84f, 0.76f, 0.60f, 0.92f);
    private static readonly Color KeycapLetterColor = new(0.98f, 0.92f, 0.78f, 1f);
    private static readonly Color KeycapBackground = new(0.10f, 0.075f, 0.05f, 0.88f);
    private static readonly Color KeycapBorder = new(0.82f, 0.58f, 0.26f, 0.85f);
    /// <summary>
    /// Uses the border's RGB at a lower alpha; the key letter is added after the fill, so it draws
    /// on top of it.
    /// </summary>
    private static readonly Color KeycapFillColor = new(0.82f, 0.58f, 0.26f, 0.62f);
    private static readonly Color OutlineColor = new(0f, 0f, 0f, 0.72f);

    /// <summary>
    /// Assigned in BuildUi during _Ready; Render and ResetToHidden dereference these, so they must
    /// not run before _Ready.
    /// </summary>
    private Control _promptContainer = null!;
    private Label _targetNameLabel = null!;
    private Control _keycapWrap = null!;
    private ColorRect _keycapFill = null!;
    private Label _keyLabel = null!;
    private Label _verbLabel = null!;

    /// <summary>
    /// Stays null until Configure is called; every Play call is null-conditional, so animations run
    /// silently without it.
    /// </summary>
    private UiSoundDeck? _uiSounds;

    // Animation state.
    private Tween? _appearanceTween;
    private Tween? _pulseTween;
    private Tween? _flashTween;
    /// <summary>
    /// True while the prompt is shown or animating in. Set false as the hide animation starts.
    /// </summary>
    private bool _isShowing;
    /// <summary>
    /// Progress from the previous Render, stored as 0 when progress was not shown. Used only to
    /// detect the moment a hold completes.
    /// </summary>
    private float _lastHoldProgress;
    private bool _lastShowHoldProgress;

    public override void _Ready()
    {
        // Ignore lets clicks pass through this full-screen overlay to whatever lies beneath.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        BuildUi();
        ResetToHidden();
        // With hudVisible false this hides the control and resets again, so nothing shows until
        // the first Render with hudVisible true.
        Render(ActionHudState.Empty, false);
    }

    public void Configure(UiSoundDeck uiSounds)
    {
        _uiSounds = uiSounds;
    }

    public void Render(ActionHudState state, bool hudVisible)
    {
        // Hiding the HUD clears the cached signature, so when it becomes visible again a visible
        // interaction plays the entrance rather than a pulse.
        Visible = hudVisible;
        if (!hudVisible)
        {
            ResetToHidden();
            return;
        }

        var data = state.Interaction;
        if (data.IsVisible)
        {
            // Compared against the previous Render. After a reset the cache holds empty strings,
            // so any non-empty text counts as changed.
            var contentChanged = _lastKey != data.KeyText
                || _lastVerb != data.VerbText
                || _lastTarget != data.TargetName;

            // Rising edge only. For example, 0.95 then 1.0 flashes, but 1.0 then 1.0 does not. A
            // jump straight to 1 from a render that showed no progress also does not flash,
            // because the cached progress was stored as 0 with the flag false.
            var holdJustCompleted = _lastShowHoldProgress
                && _lastHoldProgress < 1f
                && data.HoldProgress01 >= 1f;

            // Text and fill are updated before any animation starts, so the animation plays on the
            // new content.
            UpdateContent(data);
            UpdateFill(data);

            // Priority is entrance, then hold flash, then pulse. A new entrance also cuts short a
            // hide still in progress and replays from the start position.
            if (!_isShowing)
            {
                PlayShowAnimation();
            }
            else if (holdJustCompleted)
            {
                PlayHoldCompleteFlash();
            }
            else if (contentChanged && !IsAppearanceTweenRunning())
            {
                // The pulse is skipped while the show or hide tween runs, because the entrance
                // also tweens the keycap's scale and the two would fight.
                PlayPulseAnimation();
            }

            _isShowing = true;
        }
        else if (_isShowing)
        {
            // Labels keep their last text while fading, so the outgoing prompt stays readable.
            PlayHideAnimation();
            _isShowing = false;
        }

        // Remember signature for next render cycle.
        _lastKey = data.KeyText;
        _lastVerb = data.VerbText;
        _lastTarget = data.TargetName;
        _lastHoldProgress = data.ShowHoldProgress ? data.HoldProgress01 : 0f;
        _lastShowHoldProgress = data.ShowHoldProgress;
    }

    /// <summary>
    /// Instant, with no animation. It parks the prompt transparent at the entrance's lowered start
    /// position.
    /// </summary>
    private void ResetToHidden()
    {
        KillTweens();
        _isShowing = false;
        _lastKey = string.Empty;
        _lastVerb = string.Empty;
        _lastTarget = string.Empty;
        _lastHoldProgress = 0f;
        _lastShowHoldProgress = false;

        _promptContainer.Modulate = new Color(1f, 1f, 1f, 0f);
        _promptContainer.OffsetTop = BasePromptOffsetTop + SlideAmount;
        _promptContainer.OffsetBottom = BasePromptOffsetBottom + SlideAmount;
        _keycapWrap.Scale = Vector2.One;
        _keycapFill.Visible = false;
    }

    private void UpdateContent(InteractionHudState data)
    {
        _keyLabel.Text = data.KeyText;
        // The prefix appears only for hold actions before filling starts. For example, VerbText
        // "Open" with IsHold true and no progress shows "Hold Open"; once progress shows, it reads
        // "Open".
        _verbLabel.Text = data.IsHold && !data.ShowHoldProgress ? "Hold " + data.VerbText : data.VerbText;

        // Null, empty or whitespace-only names hide the row, although the text is still assigned.
        var hasTarget = !string.IsNullOrWhiteSpace(data.TargetName);
        _targetNameLabel.Visible = hasTarget;
        _targetNameLabel.Text = data.TargetName;
    }

    private void UpdateFill(InteractionHudState data)
    {
        _keycapFill.Visible = data.ShowHoldProgress;
        if (!data.ShowHoldProgress)
        {
            return;
        }

        // Clamping keeps out-of-range values from inverting the rect. For example, 0.25 gives
        // AnchorTop 0.75, so the bottom quarter of the 30 px keycap (7.5 px) is filled.
        var progress = Mathf.Clamp(data.HoldProgress01, 0f, 1f);
        _keycapFill.AnchorLeft = 0f;
        _keycapFill.AnchorRight = 1f;
        _keycapFill.AnchorTop = 1f - progress;
        _keycapFill.AnchorBottom = 1f;
        // Offsets are zeroed so the anchors alone define the fill rect.
        _keycapFill.OffsetLeft = 0f;
        _keycapFill.OffsetRight = 0f;
        _keycapFill.OffsetTop = 0f;
        _keycapFill.OffsetBottom = 0f;
    }

    // ---- Animations --------------------------------------------------------

    private void PlayShowAnimation()
    {
        // Stops every tween, so only the entrance drives these properties.
        KillTweens();

        // Snap to hidden start position before tweening in.
        _promptContainer.Modulate = new Color(1f, 1f, 1f, 0f);
        _promptContainer.OffsetTop = BasePromptOffsetTop + SlideAmount;
        _promptContainer.OffsetBottom = BasePromptOffsetBottom + SlideAmount;
        // The keycap starts at 0.82 scale and springs to full size. The Back transition overshoots
        // slightly before settling.
        _keycapWrap.Scale = new Vector2(0.82f, 0.82f);

        _appearanceTween = CreateTween();
        // All tracks run at once. The 0.26 s keycap track outlasts the 0.18 s fade and slide, so
        // pulses stay suppressed for 0.26 s.
        _appearanceTween.SetParallel();

        _appearanceTween.TweenProperty(_promptContainer, "modulate:a", 1f, ShowDuration)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);

        _appearanceTween.TweenProperty(_promptContainer, "offset_top", BasePromptOffsetTop, ShowDuration)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);

        _appearanceTween.TweenProperty(_promptContainer, "offset_bottom", BasePromptOffsetBottom, ShowDuration)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);

        _appearanceTween.TweenProperty(_keycapWrap, "scale", Vector2.One, 0.26f)
            .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);

        _uiSounds?.Play(UiSoundKind.Hover, HoverSoundVolumeDb);
    }

    private void PlayHideAnimation()
    {
        // Leaves the keycap scale as it is. The next entrance or reset snaps position and scale
        // back.
        KillTweens();

        _appearanceTween = CreateTween();
        _appearanceTween.SetParallel();

        _appearanceTween.TweenProperty(_promptContainer, "modulate:a", 0f, HideDuration)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.In);

        // The prompt moves up 4 px while fading, the opposite direction to the entrance slide.
        _appearanceTween.TweenProperty(_promptContainer, "offset_top", BasePromptOffsetTop - SlideAmount * 0.5f, HideDuration)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.In);

        _appearanceTween.TweenProperty(_promptContainer, "offset_bottom", BasePromptOffsetBottom - SlideAmount * 0.5f, HideDuration)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.In);
    }

    private void PlayPulseAnimation()
    {
        // Stopping the flash and resetting scale first means rapid text changes restart the pulse
        // from scale 1 instead of compounding.
        _pulseTween?.Kill();
        _flashTween?.Kill();
        _keycapWrap.Scale = Vector2.One;

        // This tween is not parallel, so the grow step finishes before the shrink step starts.
        _pulseTween = CreateTween();
        _pulseTween.TweenProperty(_keycapWrap, "scale", new Vector2(1.14f, 1.14f), PulseInDuration)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);

        _pulseTween.TweenProperty(_keycapWrap, "scale", Vector2.One, PulseOutDuration)
            .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);

        _uiSounds?.Play(UiSoundKind.Hover, PulseSoundVolumeDb);
    }

    /// <summary>
    /// Same shape as the pulse but larger (1.32) and with the Select sound. It cancels a pulse so
    /// only one tween owns the scale.
    /// </summary>
    private void PlayHoldCompleteFlash()
    {
        _flashTween?.Kill();
        _pulseTween?.Kill();
        _keycapWrap.Scale = Vector2.One;

        _flashTween = CreateTween();
        _flashTween.TweenProperty(_keycapWrap, "scale", new Vector2(1.32f, 1.32f), FlashInDuration)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);

        _flashTween.TweenProperty(_keycapWrap, "scale", Vector2.One, FlashOutDuration)
            .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);

        _uiSounds?.Play(UiSoundKind.Select, CompleteSoundVolumeDb);
    }

    private bool IsAppearanceTweenRunning()
    {
        // The reference is not cleared when a tween finishes, so validity and running state are
        // checked rather than null alone.
        return _appearanceTween is not null && _appearanceTween.IsValid() && _appearanceTween.IsRunning();
    }

    /// <summary>
    /// Also nulls the references, so IsAppearanceTweenRunning reads false right after a reset.
    /// </summary>
    private void KillTweens()
    {
        _appearanceTween?.Kill();
        _appearanceTween = null;
        _pulseTween?.Kill();
        _pulseTween = null;
        _flashTween?.Kill();
        _flashTween = null;
    }

    // ---- UI construction ---------------------------------------------------

    private void BuildUi()
    {
        BuildCrosshair();
        BuildPrompt();
    }

    private void BuildCrosshair()
    {
        var anchor = new Control
        {
            Name = "CrosshairAnchor",
            MouseFilter = MouseFilterEnum.Ignore
        };
        // A 32 x 32 box centered on screen. Render never hides it on its own; it disappears only
        // when the whole control is hidden.
        anchor.SetAnchorsPreset(LayoutPreset.Center);
        anchor.OffsetLeft = -16f;
        anchor.OffsetTop = -16f;
        anchor.OffsetRight = 16f;
        anchor.OffsetBottom = 16f;
        AddChild(anchor);

        var marker = new Label
        {
            Name = "CrosshairLabel",
            Text = "+",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore
        };
        marker.AddThemeFontSizeOverride("font_size", 22);
        marker.SetAnchorsPreset(LayoutPreset.FullRect);
        anchor.AddChild(marker);
    }

    private void BuildPrompt()
    {
        _promptContainer = new Control
        {
            Name = "PromptContainer",
            MouseFilter = MouseFilterEnum.Ignore
        };
        // The prompt box is 400 px wide, centered horizontally, and placed below center by the
        // base offsets.
        _promptContainer.SetAnchorsPreset(LayoutPreset.Center);
        _promptContainer.OffsetLeft = -200f;
        _promptContainer.OffsetTop = BasePromptOffsetTop;
        _promptContainer.OffsetRight = 200f;
        _promptContainer.OffsetBottom = BasePromptOffsetBottom;
        AddChild(_promptContainer);

        var stack = new VBoxContainer
        {
            Name = "PromptStack",
            Alignment = BoxContainer.AlignmentMode.Begin,
            MouseFilter = MouseFilterEnum.Ignore
        };
        stack.SetAnchorsPreset(LayoutPreset.FullRect);
        stack.AddThemeConstantOverride("separation", 5);
        _promptContainer.AddChild(stack);

        _targetNameLabel = new Label
        {
            Name = "TargetName",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
            Modulate = TargetColor,
            ClipText = true,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis
        };
        _targetNameLabel.AddThemeFontSizeOverride("font_size", 14);
        _targetNameLabel.AddThemeConstantOverride("outline_size", 3);
        _targetNameLabel.AddThemeColorOverride("font_outline_color", OutlineColor);
        stack.AddChild(_targetNameLabel);

        var actionRow = new HBoxContainer
        {
            Name = "ActionRow",
            Alignment = BoxContainer.AlignmentMode.Center,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Ignore
        };
        actionRow.AddThemeConstantOverride("separation", 9);
        stack.AddChild(actionRow);

        _keycapWrap = new Control
        {
            Name = "Keycap",
            CustomMinimumSize = new Vector2(KeycapSize, KeycapSize),
            ClipContents = true,
            PivotOffset = new Vector2(KeycapSize / 2f, KeycapSize / 2f),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Ignore
        };
        actionRow.AddChild(_keycapWrap);

        var keycapBg = new Panel
        {
            Name = "KeycapBg",
            MouseFilter = MouseFilterEnum.Ignore
        };
        keycapBg.SetAnchorsPreset(LayoutPreset.FullRect);
        keycapBg.AddThemeStyleboxOverride("panel", BuildKeycapStylebox());
        // Children draw in the order added: background, then fill, then key label on top.
        _keycapWrap.AddChild(keycapBg);

        _keycapFill = new ColorRect
        {
            Name = "KeycapFill",
            Color = KeycapFillColor,
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false
        };
        _keycapFill.AnchorLeft = 0f;
        _keycapFill.AnchorRight = 1f;
        // Top and bottom anchors both sit at 1, so the fill starts with zero height until
        // UpdateFill sets its top.
        _keycapFill.AnchorTop = 1f;
        _keycapFill.AnchorBottom = 1f;
        _keycapFill.OffsetLeft = 0f;
        _keycapFill.OffsetRight = 0f;
        _keycapFill.OffsetTop = 0f;
        _keycapFill.OffsetBottom = 0f;
        _keycapWrap.AddChild(_keycapFill);

        _keyLabel = new Label
        {
            Name = "KeyLabel",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
            Modulate = KeycapLetterColor
        };
        _keyLabel.SetAnchorsPreset(LayoutPreset.FullRect);
        _keyLabel.AddThemeFontSizeOverride("font_size", 15);
        _keyLabel.AddThemeConstantOverride("outline_size", 3);
        _keyLabel.AddThemeColorOverride("font_outline_color", OutlineColor);
        _keycapWrap.AddChild(_keyLabel);

        _verbLabel = new Label
        {
            Name = "Verb",
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
            Modulate = VerbColor
        };
        _verbLabel.AddThemeFontSizeOverride("font_size", 17);
        _verbLabel.AddThemeConstantOverride("outline_size", 3);
        _verbLabel.AddThemeColorOverride("font_outline_color", OutlineColor);
        actionRow.AddChild(_verbLabel);
    }

    /// <summary>
    /// Builds a dark keycap with a 1 px amber border, 4 px rounded corners and zero content
    /// margins, so the children fill the full keycap area.
    /// </summary>
    private static StyleBoxFlat BuildKeycapStylebox()
    {
        return new StyleBoxFlat
        {
            BgColor = KeycapBackground,
            BorderColor = KeycapBorder,
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 4,
            CornerRadiusTopRight = 4,
            CornerRadiusBottomLeft = 4,
            CornerRadiusBottomRight = 4,
            ContentMarginLeft = 0f,
            ContentMarginTop = 0f,
            ContentMarginRight = 0f,
            ContentMarginBottom = 0f
        };
    }
}
