/*
 * Builds a right-side overlay panel of garment cards, one grid per wardrobe slot, and keeps it in
 * step with the wardrobe part of the match HUD state. _Ready builds the whole control tree once.
 * Bind then subscribes Render to the store's WardrobeChanged event and renders the current value
 * at once. Render rebuilds a slot's cards only when it is handed a new garment array, restyles the
 * selected card, and fades the panel in or out when IsActive flips. Card clicks, the Done button
 * and the close keys are passed to MatchHudActions; this view never changes the selection itself
 * and waits for the store to send the new state back.
 */
using System.Collections.Generic;
using ButlersMansion.Match.Wardrobe;
using ButlersMansion.UI.Match.Actions;
using ButlersMansion.UI.Match.State;
using Godot;

namespace ButlersMansion.UI.Match.Views;

/// <summary>
/// In-match wardrobe overlay panel: shirt + pants grids of garment cards.
/// Visibility is driven by the wardrobe HUD state.
/// Built programmatically.
/// </summary>
public partial class WardrobeHudView : CanvasLayer
{
    /// <summary>
    /// Exit is shorter than entrance; both are seconds and feed the tweens in PlayEntrance and
    /// PlayExit.
    /// </summary>
    private const float EnterDurationSec = 0.18f;
    private const float ExitDurationSec = 0.14f;

    /// <summary>
    /// Pixel sizes that fit together: a 76-wide card minus 2 × 4 padding leaves 68 for the 64 icon,
    /// and 104 tall minus 8 padding, 64 icon and 2 separation leaves 30 for the name label.
    /// </summary>
    private const int CardWidth = 76;
    private const int CardHeight = 104;
    private const int IconSize = 64;
    /// <summary>
    /// Cards wrap into rows of five, so seven garments give one full row and a second row of two.
    /// </summary>
    private const int GridColumns = 5;
    private const int PanelPadding = 10;
    private const int CardInnerPadding = 4;
    private const int CardCornerRadius = 3;
    private const int SectionSpacing = 14;
    private const int SectionTitleGap = 4;

    /// <summary>
    /// RGBA values in 0–1; the card colours have alpha below 1 so the panel background shows
    /// through them.
    /// </summary>
    private static readonly Color HeadingColor = new(0.96f, 0.93f, 0.82f, 1f);
    private static readonly Color SectionTitleColor = new(0.86f, 0.80f, 0.66f, 1f);
    private static readonly Color CardBgColor = new(0.18f, 0.16f, 0.14f, 0.42f);
    private static readonly Color CardBorderColor = new(0.40f, 0.36f, 0.30f, 0.65f);
    private static readonly Color CardHoverBgColor = new(0.30f, 0.24f, 0.16f, 0.55f);
    private static readonly Color CardHoverBorderColor = new(0.78f, 0.66f, 0.42f, 0.90f);
    private static readonly Color CardSelectedBgColor = new(0.36f, 0.28f, 0.16f, 0.70f);
    private static readonly Color CardSelectedBorderColor = new(0.96f, 0.78f, 0.40f, 1f);
    private static readonly Color CardLabelColor = new(0.92f, 0.88f, 0.80f, 1f);

    private MatchHudStateStore? _store;
    private MatchHudActions? _actions;
    private Tween? _tween;
    /// <summary>
    /// Holds the last state given to Render; _Input reads IsActive from it to decide whether to
    /// capture keys.
    /// </summary>
    private WardrobeHudState _state = WardrobeHudState.Empty;
    /// <summary>
    /// IsActive from the previous Render, so the fade animations run only on a change and not on
    /// every update.
    /// </summary>
    private bool _wasActive;

    private PanelContainer? _panel;
    /// <summary>
    /// Keyed by slot id from WardrobeSlots.All and filled in BuildUi; Render skips any state slot
    /// that has no entry here.
    /// </summary>
    private readonly Dictionary<string, SectionState> _sections = new();

    /// <summary>
    /// Three style boxes shared by every card; ApplyCardStyle swaps which one is set as the card's
    /// panel override.
    /// </summary>
    private StyleBoxFlat? _cardNormalStyle;
    private StyleBoxFlat? _cardHoverStyle;
    private StyleBoxFlat? _cardSelectedStyle;

    /// <summary>
    /// Without this call the null-conditional action calls drop clicks and close keys without
    /// effect.
    /// </summary>
    public void Configure(MatchHudActions actions) => _actions = actions;

    /// <summary>
    /// Builds the UI before any Bind can render, because Render looks up _sections and PlayEntrance
    /// dereferences _panel.
    /// </summary>
    public override void _Ready()
    {
        Name = nameof(WardrobeHudView);
        Layer = 50;
        Visible = false;
        BuildUi();
    }

    /// <summary>
    /// Removing the handler stops the store from calling Render on a node that has left the tree.
    /// </summary>
    public override void _ExitTree()
    {
        Unbind();
        KillTween();
    }

    /// <summary>
    /// Unbind first so binding twice, even to the same store, never leaves two Render
    /// subscriptions.
    /// </summary>
    public void Bind(MatchHudStateStore store)
    {
        Unbind();
        _store = store;
        store.WardrobeChanged += Render;
        Render(store.Wardrobe);
    }

    private void Unbind()
    {
        if (_store is null) return;
        _store.WardrobeChanged -= Render;
        _store = null;
    }

    public override void _Input(InputEvent @event)
    {
        if (!_state.IsActive) return;

        // Allow mouse motion through so cards can show hover feedback even
        // while the panel is open.
        if (@event is InputEventMouseMotion or InputEventMouseButton)
            return;

        // Any of the three actions closes the wardrobe; echoes are ignored so a held key fires
        // once, and exactMatch false still matches with modifier keys held.
        if (@event.IsActionPressed("ui_cancel", exactMatch: false, allowEcho: false)
            || @event.IsActionPressed("ui_accept", exactMatch: false, allowEcho: false)
            || @event.IsActionPressed("player_interact", exactMatch: false, allowEcho: false))
        {
            _actions?.ExitWardrobe();
            GetViewport().SetInputAsHandled();
            return;
        }

        // Swallow key presses while open so world doesn't respond.
        if (@event is InputEventKey key && key.Pressed)
            GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// Selection is updated before the open or close animation starts, so the panel fades in
    /// already showing the current garments.
    /// </summary>
    private void Render(WardrobeHudState state)
    {
        _state = state;
        foreach (var slot in state.Slots)
        {
            if (!_sections.TryGetValue(slot.Slot, out var section)) continue;
            EnsureCards(section, slot.Available);
            ApplyCurrentSelection(section, slot.CurrentGarmentId);
        }

        if (state.IsActive && !_wasActive) PlayEntrance();
        else if (!state.IsActive && _wasActive) PlayExit();
        _wasActive = state.IsActive;
    }

    private void EnsureCards(SectionState section, WardrobeGarmentHudItem[] available)
    {
        // Compares array references, not contents: the store must supply a new array for the cards
        // to be rebuilt.
        if (section.LastBuiltFrom == available) return;
        section.LastBuiltFrom = available;
        // QueueFree deletes the old cards at the end of the frame, but Cards is cleared now so
        // selection only applies to the new cards.
        foreach (var child in section.Grid.GetChildren())
            child.QueueFree();
        section.Cards.Clear();

        foreach (var garment in available)
        {
            var card = BuildCard(section, garment);
            section.Grid.AddChild(card.Container);
            // If two garments share an id, both cards go into the grid, but only the later one is
            // kept in Cards and gets selection styling.
            section.Cards[garment.Id] = card;
        }
    }

    /// <summary>
    /// Builds one card (icon above a wrapped name) with click and hover handlers that work on this
    /// CardState.
    /// </summary>
    private CardState BuildCard(SectionState section, WardrobeGarmentHudItem garment)
    {
        var card = new CardState { GarmentId = garment.Id };

        var container = new PanelContainer
        {
            Name = $"Card_{garment.Id}",
            CustomMinimumSize = new Vector2(CardWidth, CardHeight),
            MouseFilter = Control.MouseFilterEnum.Stop,
        };

        var pad = new MarginContainer();
        pad.AddThemeConstantOverride("margin_left", CardInnerPadding);
        pad.AddThemeConstantOverride("margin_right", CardInnerPadding);
        pad.AddThemeConstantOverride("margin_top", CardInnerPadding);
        pad.AddThemeConstantOverride("margin_bottom", CardInnerPadding);
        container.AddChild(pad);

        var v = new VBoxContainer();
        v.AddThemeConstantOverride("separation", 2);
        pad.AddChild(v);

        // Ignoring the mouse on the icon and label lets hover and clicks reach the card container
        // underneath.
        card.Icon = new TextureRect
        {
            Name = "Icon",
            Texture = WardrobeIconLoader.Load(garment.IconPath),
            CustomMinimumSize = new Vector2(IconSize, IconSize),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        v.AddChild(card.Icon);

        card.Label = new Label
        {
            Name = "Name",
            Text = garment.DisplayName,
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        card.Label.AddThemeFontSizeOverride("font_size", 10);
        card.Label.AddThemeColorOverride("font_color", CardLabelColor);
        v.AddChild(card.Label);

        card.Container = container;

        // Local copies captured by the click handler so it reports this card's slot and garment.
        string slotId = section.Slot;
        string garmentId = garment.Id;
        container.GuiInput += (event_) =>
        {
            // Only a left-button press selects; AcceptEvent stops the click from reaching controls
            // behind the card.
            if (event_ is InputEventMouseButton mb
                && mb.Pressed
                && mb.ButtonIndex == MouseButton.Left)
            {
                _actions?.SelectWardrobeGarment(slotId, garmentId);
                container.AcceptEvent();
            }
        };
        container.MouseEntered += () =>
        {
            card.IsHovered = true;
            ApplyCardStyle(card);
        };
        container.MouseExited += () =>
        {
            card.IsHovered = false;
            ApplyCardStyle(card);
        };

        ApplyCardStyle(card);
        return card;
    }

    /// <summary>
    /// Only cards whose flag changes are restyled; if currentId matches no card, every card in the
    /// section is deselected.
    /// </summary>
    private void ApplyCurrentSelection(SectionState section, string currentId)
    {
        foreach (var (id, card) in section.Cards)
        {
            bool selected = id == currentId;
            if (card.IsSelected != selected)
            {
                card.IsSelected = selected;
                ApplyCardStyle(card);
            }
        }
    }

    private void ApplyCardStyle(CardState card)
    {
        // Selected takes precedence over hovered, so a selected card shows no hover change; hover
        // is still tracked and shows again once it is deselected.
        StyleBoxFlat style = card.IsSelected
            ? _cardSelectedStyle!
            : card.IsHovered
                ? _cardHoverStyle!
                : _cardNormalStyle!;
        card.Container.AddThemeStyleboxOverride("panel", style);
    }

    /// <summary>
    /// Starts fully transparent at 96% scale around the panel's centre, then tweens opacity and
    /// scale together up to full over EnterDurationSec.
    /// </summary>
    private void PlayEntrance()
    {
        KillTween();
        Visible = true;
        _panel!.Modulate = new Color(1f, 1f, 1f, 0f);
        // Uses the panel's current size, so scaling centres on the laid-out panel.
        _panel.PivotOffset = _panel.Size / 2;
        _panel.Scale = new Vector2(0.96f, 0.96f);

        _tween = CreateTween()
            .SetEase(Tween.EaseType.Out)
            .SetTrans(Tween.TransitionType.Cubic)
            .SetParallel();
        _tween.TweenProperty(_panel, "modulate:a", 1f, EnterDurationSec);
        _tween.TweenProperty(_panel, "scale", Vector2.One, EnterDurationSec);
    }

    /// <summary>
    /// Fades opacity only; scale is left as it is because PlayEntrance resets it each time.
    /// </summary>
    private void PlayExit()
    {
        KillTween();
        _tween = CreateTween()
            .SetEase(Tween.EaseType.In)
            .SetTrans(Tween.TransitionType.Cubic)
            .SetParallel();
        _tween.TweenProperty(_panel, "modulate:a", 0f, ExitDurationSec);
        // Chain makes the hide run after the fade ends instead of at the same time as it.
        _tween.Chain().TweenCallback(Callable.From(() => Visible = false));
    }

    /// <summary>
    /// Killing an unfinished exit tween also drops its hide callback, so reopening during a
    /// fade-out does not hide the panel afterwards.
    /// </summary>
    private void KillTween()
    {
        if (_tween is not null && _tween.IsValid())
            _tween.Kill();
        _tween = null;
    }

    /// <summary>
    /// Builds the tree once: a full-screen pass-through root, a panel anchored 55–97% across and
    /// 14–86% down, a heading, a vertically scrolling stack of slot sections, and a footer with a
    /// Done button.
    /// </summary>
    private void BuildUi()
    {
        BuildCardStyles();

        // Pass lets clicks outside the panel reach the controls below while the panel itself stops
        // them.
        var root = new Control
        {
            Name = "Root",
            MouseFilter = Control.MouseFilterEnum.Pass,
        };
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(root);

        // Right-aligned drawer covering ~42% of width.
        _panel = new PanelContainer
        {
            Name = "Panel",
            MouseFilter = Control.MouseFilterEnum.Stop,
            AnchorLeft = 0.55f,
            AnchorTop = 0.14f,
            AnchorRight = 0.97f,
            AnchorBottom = 0.86f,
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
            Text = "Wardrobe",
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        heading.AddThemeColorOverride("font_color", HeadingColor);
        heading.AddThemeFontSizeOverride("font_size", 16);
        stack.AddChild(heading);

        // With horizontal scrolling off, the grids are laid out to the panel's width and only
        // vertical scrolling is used when cards run over.
        var scroll = new ScrollContainer
        {
            Name = "Scroll",
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        stack.AddChild(scroll);

        var sectionsHost = new VBoxContainer
        {
            Name = "Sections",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        sectionsHost.AddThemeConstantOverride("separation", SectionSpacing);
        scroll.AddChild(sectionsHost);

        // One section per slot.
        foreach (var slotId in WardrobeSlots.All)
        {
            var sectionRoot = new VBoxContainer
            {
                Name = $"Section_{slotId}",
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            };
            sectionRoot.AddThemeConstantOverride("separation", SectionTitleGap);
            sectionsHost.AddChild(sectionRoot);

            var title = new Label
            {
                Name = "Title",
                Text = SlotDisplayName(slotId),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            title.AddThemeColorOverride("font_color", SectionTitleColor);
            title.AddThemeFontSizeOverride("font_size", 13);
            sectionRoot.AddChild(title);

            var grid = new GridContainer
            {
                Name = "Grid",
                Columns = GridColumns,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            };
            grid.AddThemeConstantOverride("h_separation", 6);
            grid.AddThemeConstantOverride("v_separation", 6);
            sectionRoot.AddChild(grid);

            // Registers the grid so Render can find it by the slot id used in the state.
            _sections[slotId] = new SectionState { Slot = slotId, Grid = grid };
        }

        // Done button at the bottom of the panel.
        var footer = new HBoxContainer { Name = "Footer" };
        stack.AddChild(footer);
        var spacer = new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        footer.AddChild(spacer);
        var done = new Button
        {
            Name = "Done",
            Text = "Done",
            CustomMinimumSize = new Vector2(80f, 24f),
        };
        done.AddThemeFontSizeOverride("font_size", 12);
        // Done closes the wardrobe the same way the cancel, accept and interact actions do.
        done.Pressed += () => _actions?.ExitWardrobe();
        footer.AddChild(done);
    }

    /// <summary>
    /// Called once before any card exists; ApplyCardStyle uses these with the null-forgiving
    /// operator.
    /// </summary>
    private void BuildCardStyles()
    {
        _cardNormalStyle = MakeCardStyle(CardBgColor, CardBorderColor, borderWidth: 1);
        _cardHoverStyle = MakeCardStyle(CardHoverBgColor, CardHoverBorderColor, borderWidth: 1);
        _cardSelectedStyle = MakeCardStyle(CardSelectedBgColor, CardSelectedBorderColor, borderWidth: 2);
    }

    /// <summary>
    /// Gives the same border width on all four sides and the shared corner radius.
    /// </summary>
    private static StyleBoxFlat MakeCardStyle(Color bg, Color border, int borderWidth)
    {
        var sb = new StyleBoxFlat
        {
            BgColor = bg,
            BorderWidthLeft = borderWidth,
            BorderWidthRight = borderWidth,
            BorderWidthTop = borderWidth,
            BorderWidthBottom = borderWidth,
            BorderColor = border,
        };
        sb.SetCornerRadiusAll(CardCornerRadius);
        return sb;
    }

    /// <summary>
    /// Ids other than shirt and pants are shown unchanged as the section title.
    /// </summary>
    private static string SlotDisplayName(string slot) => slot switch
    {
        "shirt" => "Shirt",
        "pants" => "Pants",
        _ => slot,
    };

    /// <summary>
    /// Per-slot layout state; LastBuiltFrom is the array the cards were built from, which
    /// EnsureCards compares by reference.
    /// </summary>
    private sealed class SectionState
    {
        public string Slot = string.Empty;
        public GridContainer Grid = null!;
        public WardrobeGarmentHudItem[]? LastBuiltFrom;
        public Dictionary<string, CardState> Cards = new();
    }

    /// <summary>
    /// One card's controls and its selected and hovered flags, which ApplyCardStyle turns into a
    /// style.
    /// </summary>
    private sealed class CardState
    {
        public PanelContainer Container = null!;
        public TextureRect Icon = null!;
        public Label Label = null!;
        public bool IsSelected;
        public bool IsHovered;
        public string GarmentId = string.Empty;
    }
}
