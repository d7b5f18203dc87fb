/*
 * Builds the panel once in _Ready with two fixed lists, one for alive and one for dead
 * participants, each under a title-and-hint header, and keeps references to both list containers.
 * Render combines the HUD flag with the state's own flag to decide visibility. Only when the panel
 * is shown does it rebuild both lists from the state's arrays, one row per item. Each row pairs a
 * speaking marker with a name, and the row's colours come from the speaking and self flags.
 * BuildUi must run before Render, because RenderList writes into the containers that BuildUi
 * assigns.
 */
using ButlersMansion.UI.Match.State;
using ButlersMansion.UI.Theme;
using Godot;

namespace ButlersMansion.UI.Match.Hud.Voice;

/// <summary>
/// 死亡者音声リストHUD。
/// 生存者(リッスン専用)と死亡者(会話可能)をグループ分けして表示する。
///   - 各行: 発言中は "MIC"、それ以外は "--" + 名前。
///   - 自分の行: 名前に "(you)" を付け、金色で強調。
///
/// <see cref="DeadVoiceHudState"/> が非表示、またはHUD非表示時は
/// まったく表示しない。
/// </summary>
public sealed partial class DeadVoiceHudView : PanelContainer
{
    /// <summary>
    /// Used as the minimum size; with ShrinkBegin in both axes the panel does not stretch to fill
    /// its parent.
    /// </summary>
    public static readonly Vector2 PanelSize = new(282f, 250f);

    private static readonly Color SpeakingColor = new(0.70f, 0.98f, 0.72f, 1f);
    private static readonly Color IdleColor = new(0.78f, 0.71f, 0.58f, 0.86f);
    private static readonly Color SelfColor = new(0.95f, 0.82f, 0.42f, 1f);
    private static readonly Color HintColor = new(0.70f, 0.64f, 0.56f, 0.78f);

    /// <summary>
    /// Assigned only in BuildUi during _Ready, so Render relies on the node being ready first.
    /// </summary>
    private VBoxContainer _aliveList = null!;
    private VBoxContainer _deadList = null!;

    public override void _Ready()
    {
        Name = "DeadVoiceHud";
        // Ignore is set here and on every child so the HUD never takes clicks from controls
        // underneath it.
        MouseFilter = MouseFilterEnum.Ignore;
        CustomMinimumSize = PanelSize;
        SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        SizeFlagsVertical = SizeFlags.ShrinkBegin;
        AddThemeStyleboxOverride(
            "panel",
            UiThemeProfile.Current.CreateToastPanelStyle());
        BuildUi();

        // The Hidden state forces Visible to false whatever the HUD flag is, so no rows are built
        // until a real state arrives.
        Render(DeadVoiceHudState.Hidden, false);
    }

    /// <summary>
    /// 音声HUDの可視状態と参加者状態を反映する。
    /// </summary>
    /// <param name="state">死者モードの状態。</param>
    /// <param name="hudVisible">通常HUDの表示状態。</param>
    public void Render(DeadVoiceHudState state, bool hudVisible)
    {
        // Both flags must be true. With hudVisible true but state.IsVisible false, the panel hides
        // and the early return leaves the previous rows in place.
        Visible = hudVisible && state.IsVisible;
        if (!Visible)
        {
            return;
        }

        RenderList(_aliveList, state.AlivePlayers);
        RenderList(_deadList, state.DeadPlayers);
    }

    private static void RenderList(VBoxContainer list, DeadVoiceHudItem[] items)
    {
        // QueueFree defers deletion to the end of the frame, so old and new rows coexist as
        // children until then.
        foreach (Node child in list.GetChildren())
        {
            child.QueueFree();
        }

        // An empty array leaves only the group header visible.
        foreach (DeadVoiceHudItem item in items)
        {
            list.AddChild(BuildRow(item));
        }
    }

    private void BuildUi()
    {
        MarginContainer margin = new()
        {
            Name = "Margin",
            MouseFilter = MouseFilterEnum.Ignore,
        };
        margin.AddThemeConstantOverride("margin_left", 16);
        margin.AddThemeConstantOverride("margin_top", 12);
        margin.AddThemeConstantOverride("margin_right", 16);
        margin.AddThemeConstantOverride("margin_bottom", 12);
        AddChild(margin);

        VBoxContainer content = new()
        {
            Name = "Content",
            MouseFilter = MouseFilterEnum.Ignore,
        };
        content.AddThemeConstantOverride("separation", 6);
        margin.AddChild(content);

        // Children are added in display order, so the alive group sits above the dead group.
        content.AddChild(BuildGroupHeader("ALIVE VOICE", "Listen only - they can't hear you"));
        _aliveList = BuildList("AliveList");
        content.AddChild(_aliveList);

        // With the content's 6px separation on both sides, this 4px spacer puts 6 + 4 + 6 = 16px
        // between the alive list and the dead header.
        Control group_gap = new()
        {
            CustomMinimumSize = new Vector2(0f, 4f),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        content.AddChild(group_gap);

        content.AddChild(BuildGroupHeader("DEAD VOICE", "You can talk here"));
        _deadList = BuildList("DeadList");
        content.AddChild(_deadList);
    }

    private static Control BuildGroupHeader(string titleText, string hintText)
    {
        VBoxContainer header = new()
        {
            MouseFilter = MouseFilterEnum.Ignore,
        };
        // Zero separation keeps each hint directly beneath its title.
        header.AddThemeConstantOverride("separation", 0);

        Label title = new()
        {
            Text = titleText,
            HorizontalAlignment = HorizontalAlignment.Left,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        title.AddThemeColorOverride("font_color", SelfColor);
        title.AddThemeFontSizeOverride("font_size", 12);
        header.AddChild(title);

        Label hint = new()
        {
            Text = hintText,
            HorizontalAlignment = HorizontalAlignment.Left,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        hint.AddThemeColorOverride("font_color", HintColor);
        hint.AddThemeFontSizeOverride("font_size", 10);
        header.AddChild(hint);

        return header;
    }

    private static VBoxContainer BuildList(string name)
    {
        VBoxContainer list = new()
        {
            Name = name,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        list.AddThemeConstantOverride("separation", 3);
        return list;
    }

    private static Control BuildRow(DeadVoiceHudItem item)
    {
        HBoxContainer row = new()
        {
            MouseFilter = MouseFilterEnum.Ignore,
        };
        row.AddThemeConstantOverride("separation", 8);

        // The 34px minimum width keeps names aligned whether the marker reads "MIC" or "--".
        Label speakMark = new()
        {
            Text = item.IsSpeaking ? "MIC" : "--",
            CustomMinimumSize = new Vector2(34f, 0f),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        speakMark.AddThemeColorOverride(
            "font_color",
            item.IsSpeaking ? SpeakingColor : IdleColor);
        speakMark.AddThemeFontSizeOverride("font_size", 11);
        row.AddChild(speakMark);

        // ClipText means a long name is cut off rather than pushing the row wider than the panel.
        Label name = new()
        {
            Text = item.IsSelf
                ? $"{item.DisplayName} (you)"
                : item.DisplayName,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            ClipText = true,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        // Only the name uses the self colour; the speaking state changes the marker's colour
        // alone.
        name.AddThemeColorOverride(
            "font_color",
            item.IsSelf ? SelfColor : IdleColor);
        name.AddThemeFontSizeOverride("font_size", 13);
        row.AddChild(name);

        return row;
    }
}
