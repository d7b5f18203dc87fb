/*
 * Provides the shared base for settings panels, plus static helpers for their controls. A section
 * finds its nodes in Bind, receives a SettingsEditSession through Attach, and fills its controls
 * in Sync; the other virtual hooks do nothing unless a subclass overrides them. Control updates
 * made through SyncControls set IsSyncing, and user edits go through EditDraftSettings, which
 * raises UserChanged only when the draft actually changed. The helpers pick OptionButton entries,
 * falling back to the first item, and give small icon buttons a shared flat look.
 */
using Godot;
using ButlersMansion.Core.Settings;
using System;

namespace ButlersMansion.UI.Settings;

internal abstract class SettingsSection
{
    protected SettingsSection(Control root, string name)
    {
        Root = root;
        Name = name;
    }

    public string Name { get; }

    public event Action? UserChanged;

    protected Control Root { get; }

    /// <summary>
    /// Null until Attach is called; EditDraftSettings does nothing while it is null.
    /// </summary>
    protected SettingsEditSession? Settings { get; private set; }

    /// <summary>
    /// True only while a SyncControls callback runs, so subclass handlers can tell updates made by
    /// code apart from user input.
    /// </summary>
    protected bool IsSyncing { get; private set; }

    public virtual void ConfigureControls()
    {
    }

    public virtual void PopulateOptions()
    {
    }

    public virtual void SubscribeUiEvents()
    {
    }

    public virtual void UnsubscribeUiEvents()
    {
    }

    public virtual void SubscribeSettingsEvents(SettingsEditSession settings)
    {
    }

    public virtual void UnsubscribeSettingsEvents(SettingsEditSession settings)
    {
    }

    public abstract bool Bind();

    public abstract void Sync(SettingsEditSession settings);

    public virtual void Process(double delta)
    {
    }

    public virtual void Input(InputEvent inputEvent)
    {
    }

    public virtual void ExitTree()
    {
    }

    public void Attach(SettingsEditSession settings)
    {
        Settings = settings;
    }

    protected T? Find<T>(string path)
        where T : Node
    {
        return Root.GetNodeOrNull<T>(path);
    }

    protected void SyncControls(Action sync)
    {
        IsSyncing = true;
        try
        {
            sync();
        }
        finally
        {
            // Cleared in finally, so an exception in the callback does not leave IsSyncing true.
            IsSyncing = false;
        }
    }

    protected void EditDraftSettings(Action<SettingsEditSession> edit)
    {
        SettingsEditSession? settings = Settings;
        if (settings == null)
        {
            return;
        }

        // Snapshot taken before the edit and compared with Equals afterwards, so an edit that
        // writes a value it already had raises no UserChanged.
        GameSettings before = settings.Draft;
        edit(settings);
        if (!settings.Draft.Equals(before))
        {
            UserChanged?.Invoke();
        }
    }

    protected static bool AllPresent(params Node?[] nodes)
    {
        foreach (Node? node in nodes)
        {
            if (node == null)
            {
                // Returns false at the first null; with no arguments the method returns true.
                return false;
            }
        }

        return true;
    }
}

internal static class SettingsUiHelpers
{
    /// <summary>
    /// Scans the items in order and selects the first whose id matches. Ids are separate from
    /// positions, which is how this differs from SelectOptionByIndex.
    /// </summary>
    public static void SelectOptionById(OptionButton option, int id)
    {
        for (int index = 0; index < option.ItemCount; index++)
        {
            if (option.GetItemId(index) == id)
            {
                option.Select(index);
                return;
            }
        }

        // No item has this id, so the first item is selected instead.
        option.Select(0);
    }

    public static void SelectOptionByIndex(OptionButton option, int index)
    {
        // An out-of-range index, such as -1 or ItemCount, falls back to index 0.
        option.Select(index >= 0 && index < option.ItemCount ? index : 0);
    }

    /// <summary>
    /// Makes the button a small icon-only refresh button and replaces its existing text; a null
    /// button is ignored.
    /// </summary>
    public static void ConfigureCompactRefreshButton(Button? button, string tooltip)
    {
        if (button == null)
        {
            return;
        }

        button.Text = "↻";
        button.CustomMinimumSize = new Vector2(28f, 26f);
        button.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
        button.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        button.TooltipText = tooltip;
        ApplyCompactButtonChrome(button, 16);
    }

    /// <summary>
    /// Unlike the refresh variant, this keeps the button's text, is a little larger and packs to
    /// the start of its row.
    /// </summary>
    public static void ConfigureCompactToggleButton(Button? button, string tooltip)
    {
        if (button == null)
        {
            return;
        }

        button.CustomMinimumSize = new Vector2(36f, 30f);
        button.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        button.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        button.TooltipText = tooltip;
        ApplyCompactButtonChrome(button, 14);
    }

    /// <summary>
    /// Both compact buttons use this look; only the font size differs between them, 16 versus 14.
    /// </summary>
    private static void ApplyCompactButtonChrome(Button button, int fontSize)
    {
        button.AddThemeFontSizeOverride("font_size", fontSize);
        button.AddThemeColorOverride("font_color", new Color(0.94f, 0.82f, 0.55f, 1f));
        button.AddThemeColorOverride("font_hover_color", new Color(1f, 0.92f, 0.68f, 1f));
        button.AddThemeColorOverride("font_pressed_color", new Color(0.96f, 0.78f, 0.42f, 1f));
        button.AddThemeColorOverride("font_disabled_color", new Color(0.58f, 0.53f, 0.45f, 0.72f));
        button.AddThemeConstantOverride("outline_size", 0);
        button.AddThemeStyleboxOverride("normal", CreateCompactIconStyle(new Color(0.035f, 0.03f, 0.026f, 0.58f), new Color(0.84f, 0.64f, 0.38f, 0.26f)));
        button.AddThemeStyleboxOverride("hover", CreateCompactIconStyle(new Color(0.11f, 0.07f, 0.038f, 0.72f), new Color(0.84f, 0.64f, 0.38f, 0.42f)));
        button.AddThemeStyleboxOverride("pressed", CreateCompactIconStyle(new Color(0.18f, 0.1f, 0.045f, 0.78f), new Color(0.92f, 0.68f, 0.32f, 0.56f)));
        button.AddThemeStyleboxOverride("disabled", CreateCompactIconStyle(new Color(0.025f, 0.021f, 0.018f, 0.38f), new Color(0.84f, 0.64f, 0.38f, 0.12f)));
        button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
    }

    /// <summary>
    /// Flat box with a 1-pixel border, corner radius 3 and 2-pixel padding on every side, so the
    /// small minimum sizes still leave room for a glyph.
    /// </summary>
    private static StyleBoxFlat CreateCompactIconStyle(Color background, Color border)
    {
        StyleBoxFlat style = new()
        {
            BgColor = background,
            BorderColor = border,
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 3,
            CornerRadiusTopRight = 3,
            CornerRadiusBottomRight = 3,
            CornerRadiusBottomLeft = 3
        };
        style.SetContentMargin(Side.Left, 2f);
        style.SetContentMargin(Side.Top, 2f);
        style.SetContentMargin(Side.Right, 2f);
        style.SetContentMargin(Side.Bottom, 2f);
        return style;
    }
}
