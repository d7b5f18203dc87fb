/*
 * Shows short-lived notification panels ("toasts") stacked in screen corners or centered at the
 * top or bottom, drawn on a high canvas layer above other UI. Show drops requests with neither
 * title nor message, builds the root control on first use, evicts the oldest toasts beyond five
 * per position, sizes the new panel from an estimated text height and inserts it at index 0 of
 * that position's stack. Each ToastView slides in from off-screen and runs its own timer, then
 * slides out and calls back RemoveClosedToast, which drops it from the stack and reflows the rest.
 * On a headless display nothing is built or shown.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ButlersMansion.UI.Toasts;

public partial class ToastService : CanvasLayer
{
    /// <summary>
    /// Cap per position; when a stack is full, Show evicts its oldest toasts immediately, even
    /// those still sliding out.
    /// </summary>
    private const int MaxVisiblePerPosition = 5;
    private const float ToastWidth = 480.0f;
    private const float ToastMinHeight = 150.0f;
    private const float ToastMaxHeight = 360.0f;
    private const float ToastMinWidth = 340.0f;
    private const float ToastMargin = 24.0f;
    private const float ToastSpacing = 10.0f;
    private const int ToastPaddingHorizontal = 52;
    private const int ToastPaddingVertical = 24;
    private const int ToastTextureMarginHorizontal = 30;
    private const int ToastTextureMarginVertical = 18;
    private const int ToastTitleFontSize = 18;
    private const int ToastMessageFontSizeWithTitle = 15;
    private const int ToastMessageFontSizeWithoutTitle = 17;
    private const float ToastTitleLineHeight = 30.0f;
    private const float ToastMessageLineHeight = 27.0f;
    private const float ToastTextSeparation = 4.0f;
    private const float ToastIconSize = 40.0f;
    private const float ToastIconTextSeparation = 14.0f;
    private const string ToastPanelPath = "res://assets/textures/ui/V7/UI_v7__toast_panel_9slice__transparent_ui_1536x384.png";

    /// <summary>
    /// Set in _EnterTree and cleared in _ExitTree only if it still points at this node.
    /// </summary>
    public static ToastService? Instance { get; private set; }

    /// <summary>
    /// One stack per ToastPosition, with the newest toast at index 0 and nearest the screen edge.
    /// BuildUi fills in an empty list for every enum value, so indexing by position in Show and
    /// Reflow depends on BuildUi having run first.
    /// </summary>
    private readonly Dictionary<ToastPosition, List<ToastView>> _toasts = new();
    private Control? _root;
    private StyleBox? _panelStyle;

    public override void _EnterTree()
    {
        Instance = this;
    }

    public override void _Ready()
    {
        Layer = 130;
        // With a headless display server no root is made; Show returns early in that case as well.
        if (!IsHeadlessDisplay())
        {
            BuildUi();
        }
    }

    public override void _ExitTree()
    {
        // Leaves Instance alone if another service already replaced it.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void Show(string title, string message, float durationSeconds = ToastRequest.DefaultDurationSeconds, ToastPosition position = ToastPosition.BottomLeft, string iconPath = "")
    {
        Show(new ToastRequest
        {
            Title = title,
            Message = message,
            DurationSeconds = durationSeconds,
            Position = position,
            IconPath = iconPath
        });
    }

    public void Show(ToastRequest request)
    {
        if (IsHeadlessDisplay())
        {
            return;
        }

        // The emptiness check, icon, size and placement all use the normalized request, not the
        // raw one.
        var normalized = request.Normalized();
        if (string.IsNullOrWhiteSpace(normalized.Title) && string.IsNullOrWhiteSpace(normalized.Message))
        {
            return;
        }

        // Does nothing after the first call; the null check below covers the root still being
        // missing.
        BuildUi();

        if (_root is null)
        {
            return;
        }

        var stack = _toasts[normalized.Position];
        // New toasts go in at index 0, so stack[^1] is the oldest. No reflow here because Reflow
        // runs after the new toast is inserted. RemoveToast takes the view out of this same list,
        // so the loop ends.
        while (stack.Count >= MaxVisiblePerPosition)
        {
            RemoveToast(stack[^1], reflow: false);
        }

        var icon = ResolveIcon(normalized);
        var size = ToastSizeForViewport(normalized, icon is not null);
        var view = ToastView.Create(normalized, ResolvePanelStyle(), icon, size);
        // Inserting at 0 pushes older toasts outward. Reflow skips the new view so its slide-in
        // tween is not replaced, but still counts its height. A 150-pixel new toast moves the next
        // one to yOffset 160.
        stack.Insert(0, view);
        _root.AddChild(view);

        // The newest toast sits at offset 0, right at the margin.
        var target = TargetPositionFor(normalized.Position, 0.0f, size);
        var hidden = HiddenPositionFor(normalized.Position, target, size);
        view.Begin(target, hidden, normalized.DurationSeconds, RemoveClosedToast);
        Reflow(normalized.Position, view);
    }

    private void BuildUi()
    {
        if (_root is not null)
        {
            return;
        }

        _root = new Control
        {
            Name = "ToastRoot",
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_root);

        foreach (ToastPosition position in Enum.GetValues<ToastPosition>())
        {
            _toasts[position] = [];
        }
    }

    /// <summary>
    /// Offsets add up in stack order as height plus ToastSpacing. With heights 150 and 198 the
    /// third toast lands at 0 + 160 + 208 = 368. Closing or skipped views keep their slot until
    /// removed, so the others do not slide under a toast that is still animating out.
    /// </summary>
    private void Reflow(ToastPosition position, ToastView? except = null)
    {
        var stack = _toasts[position];
        var yOffset = 0.0f;
        for (var i = 0; i < stack.Count; i++)
        {
            var view = stack[i];
            if (view == except || view.IsClosing)
            {
                yOffset += view.Size.Y + ToastSpacing;
                continue;
            }

            view.MoveTo(TargetPositionFor(position, yOffset, view.Size));
            yOffset += view.Size.Y + ToastSpacing;
        }
    }

    private void RemoveClosedToast(ToastView view)
    {
        RemoveToast(view, reflow: true);
    }

    private void RemoveToast(ToastView view, bool reflow)
    {
        // PositionKind finds the right stack without a search across all positions.
        var position = view.PositionKind;
        if (_toasts.TryGetValue(position, out var stack))
        {
            stack.Remove(view);
        }

        // Clearing the callback here means an evicted toast's pending slide-out callback cannot
        // call RemoveToast a second time.
        view.DisposeToast();
        // Guards against queueing a view that Godot has already freed.
        if (GodotObject.IsInstanceValid(view))
        {
            view.QueueFree();
        }

        if (reflow)
        {
            Reflow(position);
        }
    }

    private Vector2 ToastSizeForViewport(ToastRequest request, bool hasIcon)
    {
        var viewport = GetViewport().GetVisibleRect().Size;
        // Width is 480 clamped between 340 and the viewport width less 48, which is twice
        // ToastMargin. With a 400-pixel viewport the upper bound is max(340, 352) = 352, so the
        // width becomes 352. The 340 floor holds even if it overflows the screen.
        var width = Mathf.Clamp(ToastWidth, ToastMinWidth, Mathf.Max(ToastMinWidth, viewport.X - 48.0f));
        var wantedHeight = EstimateToastHeight(request, hasIcon, width);
        // Height cap is the viewport height less 48, kept between 150 and 360. The estimate is
        // then clamped into 150 up to that cap.
        var height = Mathf.Min(ToastMaxHeight, Mathf.Max(ToastMinHeight, viewport.Y - 48.0f));
        return new Vector2(width, Mathf.Clamp(wantedHeight, ToastMinHeight, height));
    }

    private static float EstimateToastHeight(ToastRequest request, bool hasIcon, float width)
    {
        var hasTitle = !string.IsNullOrWhiteSpace(request.Title);
        var hasMessage = !string.IsNullOrWhiteSpace(request.Message);
        // 104 is twice ToastPaddingHorizontal. The icon takes another 54, which is ToastIconSize
        // plus ToastIconTextSeparation.
        var textAreaWidth = width - 104.0f;
        if (hasIcon)
        {
            textAreaWidth -= 54.0f;
        }

        var titleHeight = hasTitle ? ToastTitleLineHeight : 0.0f;
        var messageFontSize = hasTitle ? ToastMessageFontSizeWithTitle : ToastMessageFontSizeWithoutTitle;
        var messageLines = hasMessage ? EstimateWrappedLineCount(request.Message, textAreaWidth, messageFontSize) : 0;
        var messageHeight = messageLines * ToastMessageLineHeight;
        var spacingHeight = hasTitle && hasMessage ? ToastTextSeparation : 0.0f;
        // With a 480 width, a title and a three-line message: 30 + 4 + 3 * 27 = 115, and with 48
        // of vertical padding the estimate is 163.
        var textHeight = titleHeight + spacingHeight + messageHeight;
        // An icon alone still reserves its 40-pixel height.
        var contentHeight = Mathf.Max(hasIcon ? ToastIconSize : 0.0f, textHeight);
        return Mathf.Ceil(ToastPaddingVertical * 2 + contentHeight);
    }

    /// <summary>
    /// Greedy word-wrap estimate measured in characters rather than measured glyphs. It splits only
    /// on spaces, so embedded newlines count as ordinary characters.
    /// </summary>
    private static int EstimateWrappedLineCount(string text, float width, int fontSize)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        // Characters per line is width / (fontSize * 0.72), floored, with a minimum of 10. For
        // width 376 at size 15: 376 / 10.8 = 34.8, so 34 characters.
        var averageCharacterWidth = Mathf.Max(10, Mathf.FloorToInt(width / (fontSize * 0.72f)));
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Starts at 1 because non-blank text always yields at least one word.
        var lines = 1;
        var currentLineLength = 0;
        foreach (var word in words)
        {
            // A word longer than a line starts on a fresh line and spans several lines. With 34
            // characters per line, a 70-character word adds (69 / 34) = 2 lines and leaves 70 % 34
            // = 2 characters on the last one.
            if (word.Length > averageCharacterWidth)
            {
                if (currentLineLength > 0)
                {
                    lines++;
                    currentLineLength = 0;
                }

                lines += Math.Max(0, (word.Length - 1) / averageCharacterWidth);
                currentLineLength = word.Length % averageCharacterWidth;
                // An exact multiple leaves the last line full, so the next word wraps.
                if (currentLineLength == 0)
                {
                    currentLineLength = averageCharacterWidth;
                }

                continue;
            }

            // Each word after the first on a line also needs one space.
            var wordWidth = currentLineLength == 0 ? word.Length : word.Length + 1;
            if (currentLineLength > 0 && currentLineLength + wordWidth > averageCharacterWidth)
            {
                lines++;
                currentLineLength = word.Length;
            }
            else
            {
                currentLineLength += wordWidth;
            }
        }

        return lines;
    }

    private Vector2 TargetPositionFor(ToastPosition position, float yOffset, Vector2 size)
    {
        var viewport = GetViewport().GetVisibleRect().Size;
        // Top positions stack downward from the top margin. Bottom positions subtract both height
        // and offset, so the stack grows upward.
        var topSide = position is ToastPosition.TopLeft or ToastPosition.TopRight or ToastPosition.TopCenter;
        var x = position switch
        {
            ToastPosition.BottomRight or ToastPosition.TopRight => viewport.X - ToastMargin - size.X,
            ToastPosition.BottomCenter or ToastPosition.TopCenter => (viewport.X - size.X) * 0.5f,
            _ => ToastMargin
        };
        // For a 1920x1080 viewport, BottomRight with a 480x150 toast at offset 0 gives x = 1920 -
        // 24 - 480 = 1416 and y = 1080 - 24 - 150 = 906.
        var y = topSide ? ToastMargin + yOffset : viewport.Y - ToastMargin - size.Y - yOffset;
        return new Vector2(x, y);
    }

    /// <summary>
    /// Start point for the slide-in. Right positions enter from past the right edge, left positions
    /// from past the left edge, both at the target row. The centered ones come from below or above
    /// the screen.
    /// </summary>
    private Vector2 HiddenPositionFor(ToastPosition position, Vector2 target, Vector2 size)
    {
        var viewport = GetViewport().GetVisibleRect().Size;
        return position switch
        {
            ToastPosition.BottomRight or ToastPosition.TopRight => new Vector2(viewport.X + ToastMargin, target.Y),
            ToastPosition.BottomCenter => new Vector2(target.X, viewport.Y + ToastMargin),
            ToastPosition.TopCenter => new Vector2(target.X, -size.Y - ToastMargin),
            _ => new Vector2(-size.X - ToastMargin, target.Y)
        };
    }

    /// <summary>
    /// Built once and shared by every toast.
    /// </summary>
    private StyleBox ResolvePanelStyle()
    {
        if (_panelStyle is not null)
        {
            return _panelStyle;
        }

        _panelStyle = CreatePanelStyle();
        return _panelStyle;
    }

    private static StyleBox CreatePanelStyle()
    {
        // If the texture fails to load, a flat bordered panel is used instead.
        var texture = ResourceLoader.Load<Texture2D>(ToastPanelPath, cacheMode: ResourceLoader.CacheMode.Reuse);
        if (texture is not null)
        {
            // Texture margins keep the nine-slice borders from stretching. Content margins pad the
            // text inside, using ToastMargin (24) vertically.
            return new StyleBoxTexture
            {
                Texture = texture,
                TextureMarginLeft = ToastTextureMarginHorizontal,
                TextureMarginTop = ToastTextureMarginVertical,
                TextureMarginRight = ToastTextureMarginHorizontal,
                TextureMarginBottom = ToastTextureMarginVertical,
                ContentMarginLeft = ToastPaddingHorizontal,
                ContentMarginTop = ToastMargin,
                ContentMarginRight = ToastPaddingHorizontal,
                ContentMarginBottom = ToastMargin,
                DrawCenter = true
            };
        }

        return new StyleBoxFlat
        {
            BgColor = new Color(0.035f, 0.029f, 0.024f, 0.94f),
            BorderColor = new Color(0.86f, 0.66f, 0.38f, 0.7f),
            BorderWidthLeft = 2,
            BorderWidthTop = 2,
            BorderWidthRight = 2,
            BorderWidthBottom = 2,
            CornerRadiusTopLeft = 4,
            CornerRadiusTopRight = 4,
            CornerRadiusBottomRight = 4,
            CornerRadiusBottomLeft = 4,
            ContentMarginLeft = ToastPaddingHorizontal,
            ContentMarginTop = ToastMargin,
            ContentMarginRight = ToastPaddingHorizontal,
            ContentMarginBottom = ToastMargin
        };
    }

    /// <summary>
    /// A supplied texture takes precedence over IconPath. A failed load gives null, so the toast is
    /// laid out and sized as if it had no icon.
    /// </summary>
    private static Texture2D? ResolveIcon(ToastRequest request)
    {
        if (request.Icon is not null)
        {
            return request.Icon;
        }

        return string.IsNullOrWhiteSpace(request.IconPath)
            ? null
            : ResourceLoader.Load<Texture2D>(request.IconPath, cacheMode: ResourceLoader.CacheMode.Reuse);
    }

    private static bool IsHeadlessDisplay()
    {
        return DisplayServer.GetName() == "headless";
    }

    private sealed partial class ToastView : Control
    {
        private const float SlideInSeconds = 0.24f;
        private const float SlideOutSeconds = 0.20f;
        private const float StackMoveSeconds = 0.14f;

        /// <summary>
        /// Added as a child in Begin, so it is freed together with the view.
        /// </summary>
        private readonly Timer _timer = new();
        private Tween? _moveTween;
        private Action<ToastView>? _closed;

        public ToastPosition PositionKind { get; private set; }
        /// <summary>
        /// Once set, MoveTo does nothing and Reflow leaves the view in place.
        /// </summary>
        public bool IsClosing { get; private set; }

        public static ToastView Create(ToastRequest request, StyleBox panelStyle, Texture2D? icon, Vector2 size)
        {
            // Size is fixed from the estimate. ClipContents hides any text that overflows when the
            // estimate is too small.
            var view = new ToastView
            {
                Name = "Toast",
                MouseFilter = MouseFilterEnum.Ignore,
                ClipContents = true,
                PositionKind = request.Position,
                CustomMinimumSize = size,
                Size = size
            };
            view.BuildContent(request, panelStyle, icon);
            return view;
        }

        /// <summary>
        /// Show adds the view to the tree before calling this, so the timer it adds and starts is
        /// inside the tree.
        /// </summary>
        public void Begin(Vector2 target, Vector2 hidden, float durationSeconds, Action<ToastView> closed)
        {
            _closed = closed;
            Position = hidden;
            MoveTo(target, SlideInSeconds);

            _timer.OneShot = true;
            // Slide-in time is added so the toast stays fully shown for the whole duration. For 4
            // seconds the timer fires at 4.24.
            _timer.WaitTime = durationSeconds + SlideInSeconds;
            _timer.Timeout += Close;
            AddChild(_timer);
            _timer.Start();
        }

        public void MoveTo(Vector2 target)
        {
            MoveTo(target, StackMoveSeconds);
        }

        public void DisposeToast()
        {
            _moveTween?.Kill();
            _timer.Stop();
            _closed = null;
        }

        private void Close()
        {
            // Stops a second Close from restarting the slide-out or firing the callback twice.
            if (IsClosing)
            {
                return;
            }

            IsClosing = true;
            _timer.Stop();
            // Worked out from the current position, so a toast caught mid-reflow exits from where
            // it is.
            var hidden = HiddenPositionForClose();
            _moveTween?.Kill();
            _moveTween = CreateTween();
            _moveTween.TweenProperty(this, "position", hidden, SlideOutSeconds)
                .SetTrans(Tween.TransitionType.Sine)
                .SetEase(Tween.EaseType.In);
            // Runs after the slide-out finishes. It does nothing if DisposeToast already cleared
            // _closed.
            _moveTween.TweenCallback(Callable.From(() => _closed?.Invoke(this)));
        }

        private void MoveTo(Vector2 target, float durationSeconds)
        {
            // Stops reflow moves from overriding the slide-out tween.
            if (IsClosing)
            {
                return;
            }

            // Only one position tween runs at a time; the new target replaces any move still in
            // progress.
            _moveTween?.Kill();
            _moveTween = CreateTween();
            _moveTween.TweenProperty(this, "position", target, durationSeconds)
                .SetTrans(Tween.TransitionType.Sine)
                .SetEase(Tween.EaseType.Out);
        }

        private void BuildContent(ToastRequest request, StyleBox panelStyle, Texture2D? icon)
        {
            var panel = new PanelContainer
            {
                MouseFilter = MouseFilterEnum.Ignore,
                ClipContents = true
            };
            panel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            panel.AddThemeStyleboxOverride("panel", panelStyle);
            AddChild(panel);

            var row = new HBoxContainer
            {
                MouseFilter = MouseFilterEnum.Ignore,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                SizeFlagsVertical = Control.SizeFlags.ExpandFill
            };
            // Same 14 pixels as ToastIconTextSeparation, which the height estimate subtracts from
            // the text width.
            row.AddThemeConstantOverride("separation", 14);
            panel.AddChild(row);

            if (icon is not null)
            {
                row.AddChild(new TextureRect
                {
                    Texture = icon,
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                    CustomMinimumSize = new Vector2(ToastIconSize, ToastIconSize),
                    MouseFilter = MouseFilterEnum.Ignore,
                    SizeFlagsVertical = Control.SizeFlags.ShrinkCenter
                });
            }

            var textBlock = new VBoxContainer
            {
                MouseFilter = MouseFilterEnum.Ignore,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter
            };
            textBlock.AddThemeConstantOverride("separation", 2);
            row.AddChild(textBlock);

            var hasTitle = !string.IsNullOrWhiteSpace(request.Title);
            if (hasTitle)
            {
                textBlock.AddChild(CreateTitleLabel(request.Title));
            }

            if (!string.IsNullOrWhiteSpace(request.Message))
            {
                textBlock.AddChild(CreateMessageLabel(request.Message, hasTitle));
            }
        }

        /// <summary>
        /// Same rules as HiddenPositionFor, but taken from the view's current Position and Size
        /// instead of a target.
        /// </summary>
        private Vector2 HiddenPositionForClose()
        {
            var viewport = GetViewport().GetVisibleRect().Size;
            return PositionKind switch
            {
                ToastPosition.BottomRight or ToastPosition.TopRight => new Vector2(viewport.X + ToastMargin, Position.Y),
                ToastPosition.BottomCenter => new Vector2(Position.X, viewport.Y + ToastMargin),
                ToastPosition.TopCenter => new Vector2(Position.X, -Size.Y - ToastMargin),
                _ => new Vector2(-Size.X - ToastMargin, Position.Y)
            };
        }

        private static Label CreateTitleLabel(string text)
        {
            // The title is one clipped line, which matches the single 30-pixel line the estimate
            // gives it.
            var label = new Label
            {
                Text = text,
                MouseFilter = MouseFilterEnum.Ignore,
                ClipText = true,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
            };
            label.AddThemeFontSizeOverride("font_size", ToastTitleFontSize);
            label.AddThemeColorOverride("font_color", new Color(1.0f, 0.88f, 0.58f, 1.0f));
            label.AddThemeColorOverride("font_outline_color", new Color(0.02f, 0.012f, 0.008f, 0.78f));
            label.AddThemeConstantOverride("outline_size", 1);
            return label;
        }

        private static Label CreateMessageLabel(string text, bool hasTitle)
        {
            // WordSmart wrapping measures real glyphs. EstimateWrappedLineCount only approximates
            // this, so heights can differ from the text actually drawn.
            var label = new Label
            {
                Text = text,
                MouseFilter = MouseFilterEnum.Ignore,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                ClipText = false,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
            };
            label.AddThemeFontSizeOverride("font_size", hasTitle ? ToastMessageFontSizeWithTitle : ToastMessageFontSizeWithoutTitle);
            label.AddThemeColorOverride("font_color", new Color(0.95f, 0.88f, 0.72f, 0.98f));
            label.AddThemeColorOverride("font_outline_color", new Color(0.02f, 0.012f, 0.008f, 0.72f));
            label.AddThemeConstantOverride("outline_size", 1);
            return label;
        }
    }
}
