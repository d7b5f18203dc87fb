/*
 * Shows a side panel listing the animations the locally controlled tracked pawn can play, with one
 * button per clip that asks the match actions to preview it. After Bind, the store's wardrobe
 * state drives the panel: while the wardrobe is active, the button list is rebuilt whenever the
 * pawn's animation names change. A switch from inactive to active plays a fade-and-scale entrance,
 * and the reverse fades out and hides the layer. The UI must already exist from _Ready before Bind
 * runs, because the handler works on _panel and _buttonList at once.
 */
using ButlersMansion.UI.Match.Actions;
using ButlersMansion.UI.Match.State;
using Godot;

namespace ButlersMansion.UI.Match.Views;

public partial class AnimationPreviewHudView : CanvasLayer
{
    private const float EnterDurationSec = 0.18f;
    private const float ExitDurationSec = 0.14f;
    private const int PanelPadding = 10;
    private const int ButtonHeight = 24;
    private static readonly Color HeadingColor = new(0.96f, 0.93f, 0.82f, 1f);
    private static readonly Color ButtonBgColor = new(0.18f, 0.16f, 0.14f, 0.42f);
    private static readonly Color ButtonBorderColor = new(0.4f, 0.36f, 0.3f, 0.65f);
    private static readonly Color ButtonHoverBgColor = new(0.3f, 0.24f, 0.16f, 0.55f);
    private static readonly Color ButtonHoverBorderColor = new(0.78f, 0.66f, 0.42f, 0.9f);
    private static readonly Color ButtonPressedBgColor = new(0.36f, 0.28f, 0.16f, 0.7f);
    private static readonly Color ButtonPressedBorderColor = new(0.96f, 0.78f, 0.4f, 1f);
    private static readonly Color ButtonFontColor = new(0.92f, 0.88f, 0.8f, 1f);

    /// <summary>
    /// Null until Bind and again after Unbind; the wardrobe handler reads the tracked pawn from
    /// here.
    /// </summary>
    private MatchHudStateStore? _store;
    /// <summary>
    /// Until Configure is called, button presses do nothing because the press handler uses a
    /// null-conditional call.
    /// </summary>
    private MatchHudActions? _actions;
    private Tween? _tween;
    /// <summary>
    /// Last wardrobe activity seen, so entrance and exit play only on a change and not on every
    /// wardrobe update.
    /// </summary>
    private bool _isActive;
    /// <summary>
    /// Animation names the current buttons were built from; it starts empty, so an empty animation
    /// list never triggers a rebuild.
    /// </summary>
    private string[] _lastBuiltFrom = System.Array.Empty<string>();

    private PanelContainer _panel = null!;
    private VBoxContainer _buttonList = null!;

    private StyleBoxFlat _buttonNormalStyle = null!;
    private StyleBoxFlat _buttonHoverStyle = null!;
    private StyleBoxFlat _buttonPressedStyle = null!;

    public void Configure(MatchHudActions actions)
    {
        _actions = actions;
    }

    public override void _Ready()
    {
        Name = nameof(AnimationPreviewHudView);
        // Draws this HUD above canvas layers with a lower layer number; it starts hidden until the
        // wardrobe becomes active.
        Layer = 50;
        Visible = false;
        BuildUi();
    }

    public override void _ExitTree()
    {
        // Unsubscribing stops the store from calling into this node after it leaves the tree.
        Unbind();
        KillTween();
    }

    public void Bind(MatchHudStateStore store)
    {
        // Detaches from any earlier store first, so rebinding never leaves two subscriptions.
        Unbind();
        _store = store;
        store.WardrobeChanged += OnWardrobeChanged;
        // Runs the handler with the current state right away, so the panel matches the store
        // without waiting for the next change.
        OnWardrobeChanged(store.Wardrobe);
    }

    private void Unbind()
    {
        if (_store is null)
        {
            return;
        }

        _store.WardrobeChanged -= OnWardrobeChanged;
        _store = null;
    }

    private void OnWardrobeChanged(WardrobeHudState wardrobe)
    {
        var active = wardrobe.IsActive;
        if (active)
        {
            // Buttons are refreshed only while active; updates while inactive leave the list as it
            // is.
            RebuildButtonsIfChanged();
        }

        if (active && !_isActive)
        {
            PlayEntrance();
        }
        else if (!active && _isActive)
        {
            PlayExit();
        }

        _isActive = active;
    }

    private void RebuildButtonsIfChanged()
    {
        var pawn = _store?.TrackedPawn;
        // Without a valid, locally controlled pawn the existing buttons stay unchanged.
        if (pawn is null || !GodotObject.IsInstanceValid(pawn) || !pawn.IsLocalAuthority)
        {
            return;
        }

        var animations = pawn.Animation?.GetAvailableAnimations() ?? System.Array.Empty<string>();
        // Skips the rebuild when the names match the last build, so repeated wardrobe updates
        // don't recreate every button.
        if (AnimationsEqual(animations, _lastBuiltFrom))
        {
            return;
        }

        _lastBuiltFrom = animations;
        foreach (Node child in _buttonList.GetChildren())
        {
            // QueueFree deletes the old buttons at the end of the frame, so they leave the list
            // then rather than at once.
            child.QueueFree();
        }

        foreach (var anim in animations)
        {
            var clip = anim;
            var button = new Button
            {
                Name = "Anim_" + clip,
                Text = clip,
                CustomMinimumSize = new Vector2(0f, ButtonHeight),
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                ClipText = true,
                Flat = false
            };
            button.AddThemeFontSizeOverride("font_size", 12);
            button.AddThemeColorOverride("font_color", ButtonFontColor);
            button.AddThemeColorOverride("font_hover_color", ButtonFontColor);
            button.AddThemeColorOverride("font_pressed_color", ButtonFontColor);
            button.AddThemeStyleboxOverride("normal", _buttonNormalStyle);
            button.AddThemeStyleboxOverride("hover", _buttonHoverStyle);
            button.AddThemeStyleboxOverride("pressed", _buttonPressedStyle);
            // Keyboard focus reuses the hover look.
            button.AddThemeStyleboxOverride("focus", _buttonHoverStyle);
            // The closure captures this button's clip name, so each button previews its own
            // animation.
            button.Pressed += () => _actions?.PlayPreviewAnimation(clip);
            _buttonList.AddChild(button);
        }
    }

    /// <summary>
    /// The check depends on order and uses ordinal comparison: ["Idle","Wave"] and ["Wave","Idle"]
    /// count as different and cause a rebuild.
    /// </summary>
    private static bool AnimationsEqual(string[] a, string[] b)
    {
        if (a.Length != b.Length)
        {
            return false;
        }

        for (var i = 0; i < a.Length; i++)
        {
            if (!string.Equals(a[i], b[i], System.StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    private void PlayEntrance()
    {
        // Stopping a running exit tween first keeps its hide callback from firing after the panel
        // has been shown again.
        KillTween();
        Visible = true;
        _panel.Modulate = new Color(1f, 1f, 1f, 0f);
        // Putting the pivot at the panel's centre makes the 0.96-to-1 scale grow from the middle
        // instead of the top-left corner.
        _panel.PivotOffset = _panel.Size / 2f;
        _panel.Scale = new Vector2(0.96f, 0.96f);
        // Parallel mode runs the fade and the scale together over the same 0.18 seconds.
        _tween = CreateTween().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic).SetParallel(true);
        _tween.TweenProperty(_panel, "modulate:a", 1f, EnterDurationSec);
        _tween.TweenProperty(_panel, "scale", Vector2.One, EnterDurationSec);
    }

    private void PlayExit()
    {
        KillTween();
        _tween = CreateTween().SetEase(Tween.EaseType.In).SetTrans(Tween.TransitionType.Cubic).SetParallel(true);
        _tween.TweenProperty(_panel, "modulate:a", 0f, ExitDurationSec);
        // Chain makes the hide callback wait until the 0.14-second fade has finished; the scale is
        // not reset here because the entrance sets it again.
        _tween.Chain().TweenCallback(Callable.From(() => Visible = false));
    }

    private void KillTween()
    {
        // A tween that has already finished or been killed is no longer valid, so only a live one
        // is killed.
        if (_tween is not null && _tween.IsValid())
        {
            _tween.Kill();
        }

        _tween = null;
    }

    private void BuildUi()
    {
        BuildButtonStyles();

        // The full-screen root ignores the mouse, so clicks outside the panel pass through to the
        // game.
        var root = new Control
        {
            Name = "Root",
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(root);

        // Anchors place the panel between 3% and 22% of the screen width and 14% and 86% of its
        // height; the Stop filter keeps clicks on it from reaching anything underneath.
        _panel = new PanelContainer
        {
            Name = "Panel",
            MouseFilter = Control.MouseFilterEnum.Stop,
            AnchorLeft = 0.03f,
            AnchorTop = 0.14f,
            AnchorRight = 0.22f,
            AnchorBottom = 0.86f
        };
        _panel.AddThemeStyleboxOverride("panel", HudPanelStyle.MakePanelStyleBox());
        root.AddChild(_panel);

        var margin = new MarginContainer { Name = "Margin" };
        margin.AddThemeConstantOverride("margin_left", PanelPadding);
        margin.AddThemeConstantOverride("margin_right", PanelPadding);
        margin.AddThemeConstantOverride("margin_top", PanelPadding);
        margin.AddThemeConstantOverride("margin_bottom", PanelPadding);
        _panel.AddChild(margin);

        var stack = new VBoxContainer { Name = "Stack" };
        stack.AddThemeConstantOverride("separation", 6);
        margin.AddChild(stack);

        var heading = new Label
        {
            Name = "Heading",
            Text = "Animations",
            HorizontalAlignment = HorizontalAlignment.Left
        };
        heading.AddThemeColorOverride("font_color", HeadingColor);
        heading.AddThemeFontSizeOverride("font_size", 16);
        stack.AddChild(heading);

        // With horizontal scrolling off, long clip names are clipped by the buttons' ClipText
        // instead of widening the list.
        var scroll = new ScrollContainer
        {
            Name = "Scroll",
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        stack.AddChild(scroll);

        _buttonList = new VBoxContainer
        {
            Name = "Buttons",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        _buttonList.AddThemeConstantOverride("separation", 4);
        scroll.AddChild(_buttonList);
    }

    private void BuildButtonStyles()
    {
        // All buttons share these three style boxes; they are built before the UI because the
        // rebuild pulls from them.
        _buttonNormalStyle = MakeButtonStyle(ButtonBgColor, ButtonBorderColor, 1);
        _buttonHoverStyle = MakeButtonStyle(ButtonHoverBgColor, ButtonHoverBorderColor, 1);
        // The pressed state gets a 2-pixel border against 1 pixel for the other states, which
        // makes it stand out.
        _buttonPressedStyle = MakeButtonStyle(ButtonPressedBgColor, ButtonPressedBorderColor, 2);
    }

    private static StyleBoxFlat MakeButtonStyle(Color bg, Color border, int borderWidth)
    {
        var sb = new StyleBoxFlat
        {
            BgColor = bg,
            BorderWidthLeft = borderWidth,
            BorderWidthRight = borderWidth,
            BorderWidthTop = borderWidth,
            BorderWidthBottom = borderWidth,
            BorderColor = border,
            ContentMarginLeft = 8f,
            ContentMarginRight = 8f,
            ContentMarginTop = 2f,
            ContentMarginBottom = 2f
        };
        sb.SetCornerRadiusAll(3);
        return sb;
    }
}
