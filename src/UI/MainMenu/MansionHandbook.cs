/*
 * Builds, entirely in code, a corner button and a full-screen modal that shows fixed guide text
 * grouped into categories of numbered cards. _Ready creates the button and a hidden overlay once;
 * pressing the button calls Open, which shows the overlay and hides the button, and either the
 * overlay's X button or the ui_cancel action calls Close to reverse that. The full-rect root
 * ignores the mouse while closed and stops it while open, so whatever lies underneath stays
 * clickable until the handbook is shown. Content helpers are static and attach fresh nodes;
 * AddCategory returns the card column that AddSection then fills.
 */
using ButlersMansion.UI.Theme;
using Godot;

namespace ButlersMansion.UI.MainMenu;

public partial class MansionHandbook : Control
{
    /// <summary>
    /// Both paths are loaded in BuildButton; the hover texture doubles as the pressed texture.
    /// </summary>
    private const string HandbookNormalTexturePath = "res://assets/textures/ui/V8/handbook/UI_v8__mansions_handbook_icon_normal__transparent_ui.png";
    private const string HandbookHoverTexturePath = "res://assets/textures/ui/V8/handbook/UI_v8__mansions_handbook_icon_hover__transparent_ui.png";

    /// <summary>
    /// Palette shared by the static builders; only the RGB of AccentBase is used, for divider rules
    /// whose alpha each call supplies.
    /// </summary>
    private static readonly Color TitleGold = new(1.0f, 0.90f, 0.62f, 1.0f);
    private static readonly Color AccentGold = new(1.0f, 0.88f, 0.58f, 1.0f);
    private static readonly Color BodyText = new(0.90f, 0.82f, 0.68f, 0.96f);
    private static readonly Color SubtleText = new(0.79f, 0.72f, 0.60f, 0.86f);
    private static readonly Color AccentBase = new(0.84f, 0.64f, 0.38f, 1.0f);

    /// <summary>
    /// Kept so Open and Close can toggle its visibility and _ExitTree can detach the Open handler.
    /// </summary>
    private TextureButton _bookButton;
    /// <summary>
    /// Full-screen layer holding the whole modal; its Visible flag is the open state that
    /// _UnhandledInput checks.
    /// </summary>
    private Control _overlay;

    public override void _Ready()
    {
        // Starts closed: a full-rect root with Stop would swallow every click aimed at controls
        // beneath it. Open and Close switch this flag.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        // Both builders must run here because _UnhandledInput, Open and Close use _overlay and
        // _bookButton without null checks. The overlay is added second, so as the later sibling it
        // draws above the button.
        BuildButton();
        BuildOverlay();
    }

    public override void _UnhandledInput(InputEvent inputEvent)
    {
        // Acts only while the handbook is open and only on a press of ui_cancel; any other event
        // is left for other nodes.
        if (!_overlay.Visible || !inputEvent.IsActionPressed("ui_cancel"))
        {
            return;
        }

        Close();
        // Marks the press handled so no later node also reacts to the same cancel press.
        GetViewport().SetInputAsHandled();
    }

    public override void _ExitTree()
    {
        // The field is still null if _Ready never ran, so there is nothing to detach.
        if (_bookButton != null)
        {
            _bookButton.Pressed -= Open;
        }
    }

    private void BuildButton()
    {
        // Loaded textures are scaled to the 104 x 104 size because IgnoreTextureSize is set,
        // keeping their aspect ratio centred.
        _bookButton = new TextureButton
        {
            TextureNormal = GD.Load<Texture2D>(HandbookNormalTexturePath),
            TextureHover = GD.Load<Texture2D>(HandbookHoverTexturePath),
            TexturePressed = GD.Load<Texture2D>(HandbookHoverTexturePath),
            TooltipText = "Open the mansion handbook",
            CustomMinimumSize = new Vector2(104.0f, 104.0f),
            Size = new Vector2(104.0f, 104.0f),
            MouseFilter = MouseFilterEnum.Stop,
            IgnoreTextureSize = true,
            StretchMode = TextureButton.StretchModeEnum.KeepAspectCentered,
        };
        _bookButton.Pressed += Open;
        AddChild(_bookButton);

        // All four anchors at 1 pin the button to the bottom-right corner. The offsets put it 24
        // px in from the right and bottom edges, and -128 to -24 gives a width and height of 104,
        // matching the minimum size.
        _bookButton.AnchorLeft = 1.0f;
        _bookButton.AnchorTop = 1.0f;
        _bookButton.AnchorRight = 1.0f;
        _bookButton.AnchorBottom = 1.0f;
        _bookButton.OffsetLeft = -128.0f;
        _bookButton.OffsetTop = -128.0f;
        _bookButton.OffsetRight = -24.0f;
        _bookButton.OffsetBottom = -24.0f;
    }

    private void BuildOverlay()
    {
        // Full-rect with Stop, so while visible nothing beneath the handbook receives mouse input.
        _overlay = new Control
        {
            Visible = false,
            MouseFilter = MouseFilterEnum.Stop,
        };
        _overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_overlay);

        // Dark, mostly opaque backdrop; because it stops the mouse, clicks outside the panel are
        // absorbed rather than closing the handbook.
        var backdrop = new ColorRect
        {
            Color = new Color(0.015f, 0.011f, 0.009f, 0.78f),
            MouseFilter = MouseFilterEnum.Stop,
        };
        backdrop.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _overlay.AddChild(backdrop);

        // Ignore lets clicks fall through to the backdrop; this container only centres the panel.
        var centerContainer = new CenterContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
        };
        centerContainer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _overlay.AddChild(centerContainer);

        // The fixed minimum of 940 x 680 is the smallest the modal can be; its frame comes from
        // the shared theme profile.
        var panel = new PanelContainer
        {
            CustomMinimumSize = new Vector2(940.0f, 680.0f),
            MouseFilter = MouseFilterEnum.Stop,
        };
        panel.AddThemeStyleboxOverride("panel", UiThemeProfile.Current.CreateModalPanelStyle());
        centerContainer.AddChild(panel);

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 26);
        margin.AddThemeConstantOverride("margin_top", 22);
        margin.AddThemeConstantOverride("margin_right", 26);
        margin.AddThemeConstantOverride("margin_bottom", 24);
        panel.AddChild(margin);

        // Holds header, divider and body in that order; vertical ExpandFill hands the leftover
        // height to the scrolling body.
        var root = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        root.AddThemeConstantOverride("separation", 16);
        margin.AddChild(root);

        root.AddChild(BuildHeader());
        // Alpha 0.40 makes this divider stronger than the 0.32 rules in category headers.
        root.AddChild(CreateRule(0.40f));
        root.AddChild(BuildBody());
    }

    private HBoxContainer BuildHeader()
    {
        var header = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        header.AddThemeConstantOverride("separation", 12);

        var titleColumn = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        titleColumn.AddThemeConstantOverride("separation", 2);
        header.AddChild(titleColumn);

        // ClipText stops a long title from widening the header and pushing the close button away.
        var title = new Label
        {
            Text = "Mansion Handbook",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            ClipText = true,
        };
        title.AddThemeFontSizeOverride("font_size", 32);
        title.AddThemeColorOverride("font_color", TitleGold);
        title.AddThemeColorOverride("font_outline_color", new Color(0.04f, 0.025f, 0.015f, 0.94f));
        title.AddThemeConstantOverride("outline_size", 2);
        titleColumn.AddChild(title);

        var subtitle = new Label
        {
            Text = "A butler's guide to surviving the night.",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            ClipText = true,
        };
        subtitle.AddThemeFontSizeOverride("font_size", 14);
        subtitle.AddThemeColorOverride("font_color", SubtleText);
        titleColumn.AddChild(subtitle);

        // ShrinkBegin keeps the button at the top of the header rather than stretched to the
        // header's height.
        var closeButton = new Button
        {
            Text = "X",
            CustomMinimumSize = new Vector2(38.0f, 38.0f),
            TooltipText = "Close handbook",
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        StyleCloseButton(closeButton);
        // Wires the same Close that the cancel action uses, so both paths restore the button and
        // mouse filter.
        closeButton.Pressed += Close;
        header.AddChild(closeButton);

        return header;
    }

    /// <summary>
    /// Normal, hover and pressed states get red fills with brighter borders; the empty focus style
    /// means no focus outline is drawn around the button.
    /// </summary>
    private static void StyleCloseButton(Button button)
    {
        button.AddThemeFontSizeOverride("font_size", 22);
        button.AddThemeColorOverride("font_color", new Color(1.0f, 0.78f, 0.68f, 1.0f));
        button.AddThemeColorOverride("font_hover_color", new Color(1.0f, 0.92f, 0.86f, 1.0f));
        button.AddThemeColorOverride("font_pressed_color", new Color(1.0f, 0.58f, 0.48f, 1.0f));
        button.AddThemeColorOverride("font_outline_color", new Color(0.08f, 0.015f, 0.01f, 0.95f));
        button.AddThemeConstantOverride("outline_size", 1);
        button.AddThemeStyleboxOverride("normal", CreateCloseStyle(new Color(0.34f, 0.035f, 0.03f, 0.90f), new Color(0.95f, 0.35f, 0.24f, 0.78f)));
        button.AddThemeStyleboxOverride("hover", CreateCloseStyle(new Color(0.52f, 0.05f, 0.04f, 0.96f), new Color(1.0f, 0.48f, 0.34f, 0.90f)));
        button.AddThemeStyleboxOverride("pressed", CreateCloseStyle(new Color(0.24f, 0.02f, 0.018f, 1.0f), new Color(0.84f, 0.24f, 0.18f, 0.94f)));
        button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
    }

    /// <summary>
    /// A 1 px border, 4 px corners and 2 px content margins, so the X fits comfortably within 38 x
    /// 38.
    /// </summary>
    private static StyleBoxFlat CreateCloseStyle(Color background, Color border)
    {
        return new StyleBoxFlat
        {
            BgColor = background,
            BorderColor = border,
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 4,
            CornerRadiusTopRight = 4,
            CornerRadiusBottomRight = 4,
            CornerRadiusBottomLeft = 4,
            ContentMarginLeft = 2.0f,
            ContentMarginTop = 2.0f,
            ContentMarginRight = 2.0f,
            ContentMarginBottom = 2.0f,
        };
    }

    /// <summary>
    /// Horizontal scrolling is disabled so autowrapped labels wrap to the panel width instead of
    /// growing sideways. Index numbers are passed by hand and run 1 to 6 across categories, so
    /// inserting a section means renumbering the ones after it.
    /// </summary>
    private ScrollContainer BuildBody()
    {
        var scroll = new ScrollContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };

        var content = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        content.AddThemeConstantOverride("separation", 22);
        scroll.AddChild(content);

        // The returned value is the category's card column, not the category box; sections must be
        // added to it.
        var startingCategory = AddCategory(content, "Getting Started",
            "Set yourself up before the first night falls.");
        AddSection(startingCategory, 1, "Before You Play",
            "Use stereo headphones and a working microphone. Check audio and voice settings before joining a lobby so voices and directional sound are clear.");
        AddSection(startingCategory, 2, "Round Flow",
            "Ready up in the lobby, learn your role, then move through the mansion while listening for footsteps, voices, doors, and suspicious timing.");

        var roleCategory = AddCategory(content, "Playing Your Role",
            "Whichever side you wake up on, commit to it.");
        AddSection(roleCategory, 3, "Innocent Work",
            "Finish chores, stay aware of who is nearby, and remember useful details for meetings. Groups are safer, but noise also gives away position.");
        AddSection(roleCategory, 4, "Killer Work",
            "Pick isolated moments, leave clean routes, and control what other players hear. Being seen near a body or caught in a bad story is dangerous.");

        var mansionCategory = AddCategory(content, "Reading the Mansion",
            "Every sound is a clue once you know how to listen.");
        AddSection(mansionCategory, 5, "Meetings",
            "When a body or call brings everyone together, compare routes and sounds before voting. Good information beats loud guesses.");
        AddSection(mansionCategory, 6, "Sound Rules",
            "Distance, rooms, barriers, and openings affect what can be heard. If a voice is unclear, move closer, change rooms, or check your audio setup.");

        return scroll;
    }

    /// <summary>
    /// Builds a title row with a rule filling the space to its right, an optional blurb and an
    /// empty card column, then returns that column. A null or empty blurb adds no label at all,
    /// leaving no blank gap.
    /// </summary>
    private static VBoxContainer AddCategory(VBoxContainer parent, string titleText, string blurbText)
    {
        var category = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        category.AddThemeConstantOverride("separation", 10);
        parent.AddChild(category);

        var header = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        header.AddThemeConstantOverride("separation", 14);
        category.AddChild(header);

        var titleLabel = new Label
        {
            Text = titleText,
        };
        titleLabel.AddThemeFontSizeOverride("font_size", 22);
        titleLabel.AddThemeColorOverride("font_color", TitleGold);
        header.AddChild(titleLabel);

        // ExpandFill gives the rule the header width left over after the title; ShrinkCenter
        // centres the 1 px line against the 22 px text.
        var rule = CreateRule(0.32f);
        rule.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        rule.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        header.AddChild(rule);

        if (!string.IsNullOrEmpty(blurbText))
        {
            var blurbLabel = new Label
            {
                Text = blurbText,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
            };
            blurbLabel.AddThemeFontSizeOverride("font_size", 13);
            blurbLabel.AddThemeColorOverride("font_color", SubtleText);
            category.AddChild(blurbLabel);
        }

        var cards = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        cards.AddThemeConstantOverride("separation", 12);
        category.AddChild(cards);

        return cards;
    }

    /// <summary>
    /// Builds one card: index badge and title on top, wrapped body below, optional image to the
    /// right. A null or empty imagePath, or an image that fails to load, leaves a text-only card.
    /// </summary>
    private static void AddSection(VBoxContainer parent, int index, string titleText, string bodyText, string imagePath = null)
    {
        var panel = new PanelContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        panel.AddThemeStyleboxOverride("panel", CreateCardStyle());
        parent.AddChild(panel);

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 18);
        margin.AddThemeConstantOverride("margin_top", 14);
        margin.AddThemeConstantOverride("margin_right", 18);
        margin.AddThemeConstantOverride("margin_bottom", 14);
        panel.AddChild(margin);

        var row = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        row.AddThemeConstantOverride("separation", 16);
        margin.AddChild(row);

        var textColumn = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        textColumn.AddThemeConstantOverride("separation", 6);
        row.AddChild(textColumn);

        var headerRow = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        headerRow.AddThemeConstantOverride("separation", 10);
        textColumn.AddChild(headerRow);

        // The badge sits before the title, so numbers line up down the left of each card column.
        headerRow.AddChild(CreateIndexBadge(index));

        var titleLabel = new Label
        {
            Text = titleText,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        titleLabel.AddThemeFontSizeOverride("font_size", 18);
        titleLabel.AddThemeColorOverride("font_color", AccentGold);
        headerRow.AddChild(titleLabel);

        var bodyLabel = new Label
        {
            Text = bodyText,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        bodyLabel.AddThemeFontSizeOverride("font_size", 14);
        bodyLabel.AddThemeColorOverride("font_color", BodyText);
        bodyLabel.AddThemeConstantOverride("line_spacing", 4);
        textColumn.AddChild(bodyLabel);

        // The image is added after the text column, so it appears on the right and the text keeps
        // the expanding width.
        if (!string.IsNullOrEmpty(imagePath))
        {
            var image = BuildSectionImage(imagePath);
            if (image != null)
            {
                row.AddChild(image);
            }
        }
    }

    /// <summary>
    /// D2 pads to at least two digits: 3 becomes "03", 12 stays "12", and 100 would show "100". The
    /// 26 px minimum keeps badge widths even.
    /// </summary>
    private static Control CreateIndexBadge(int index)
    {
        var badgePanel = new PanelContainer
        {
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        badgePanel.AddThemeStyleboxOverride("panel", CreateBadgeStyle());

        var badgeLabel = new Label
        {
            Text = index.ToString("D2"),
            CustomMinimumSize = new Vector2(26.0f, 0.0f),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        badgeLabel.AddThemeFontSizeOverride("font_size", 14);
        badgeLabel.AddThemeColorOverride("font_color", TitleGold);
        badgePanel.AddChild(badgeLabel);

        return badgePanel;
    }

    /// <summary>
    /// The null check covers a failed load: a warning is logged and null returned, which AddSection
    /// treats as having no image.
    /// </summary>
    private static TextureRect BuildSectionImage(string imagePath)
    {
        var texture = GD.Load<Texture2D>(imagePath);
        if (texture == null)
        {
            Core.Logging.Log.Warn("Handbook", $"Missing handbook image '{imagePath}'.");
            return null;
        }

        // IgnoreSize lets the 248 x 150 minimum set the size instead of the texture's pixel
        // dimensions; KeepAspectCentered scales without distortion.
        return new TextureRect
        {
            Texture = texture,
            CustomMinimumSize = new Vector2(248.0f, 150.0f),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        };
    }

    /// <summary>
    /// The line is 1 px tall with zero minimum width, so its width comes entirely from the parent
    /// container's layout; in an HBox it needs ExpandFill, as AddCategory sets.
    /// </summary>
    private static ColorRect CreateRule(float alpha)
    {
        return new ColorRect
        {
            Color = new Color(AccentBase.R, AccentBase.G, AccentBase.B, alpha),
            CustomMinimumSize = new Vector2(0.0f, 1.0f),
            MouseFilter = MouseFilterEnum.Ignore,
        };
    }

    /// <summary>
    /// Translucent dark fill with a faint border in the AccentBase hue at alpha 0.20.
    /// </summary>
    private static StyleBoxFlat CreateCardStyle()
    {
        return new StyleBoxFlat
        {
            BgColor = new Color(0.055f, 0.043f, 0.032f, 0.55f),
            BorderColor = new Color(0.84f, 0.64f, 0.38f, 0.20f),
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 4,
            CornerRadiusTopRight = 4,
            CornerRadiusBottomRight = 4,
            CornerRadiusBottomLeft = 4,
        };
    }

    /// <summary>
    /// Same hue as the card border, but a 0.14 fill and a 0.50 border make the badge stand out
    /// against the card.
    /// </summary>
    private static StyleBoxFlat CreateBadgeStyle()
    {
        return new StyleBoxFlat
        {
            BgColor = new Color(0.84f, 0.64f, 0.38f, 0.14f),
            BorderColor = new Color(0.84f, 0.64f, 0.38f, 0.50f),
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 3,
            CornerRadiusTopRight = 3,
            CornerRadiusBottomRight = 3,
            CornerRadiusBottomLeft = 3,
            ContentMarginLeft = 5.0f,
            ContentMarginTop = 3.0f,
            ContentMarginRight = 5.0f,
            ContentMarginBottom = 3.0f,
        };
    }

    /// <summary>
    /// Switching the root to Stop makes the whole node block the mouse while open; the corner
    /// button is hidden so it cannot be clicked again.
    /// </summary>
    private void Open()
    {
        _overlay.Visible = true;
        MouseFilter = MouseFilterEnum.Stop;
        _bookButton.Visible = false;
    }

    /// <summary>
    /// Reverses all three steps of Open, returning to the state _Ready sets up.
    /// </summary>
    private void Close()
    {
        _overlay.Visible = false;
        MouseFilter = MouseFilterEnum.Ignore;
        _bookButton.Visible = true;
    }
}
