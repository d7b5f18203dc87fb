/*
 * Draws a square player portrait from child layers stacked by ZIndex 0 to 3: a plain frame, the
 * avatar picture, a one-character fallback label and a host frame. _Ready loads the frame
 * textures, builds the layers, sizes them and renders. Configure re-runs only the sizing and
 * SetProfile only the rendering. If either is called before _Ready, its values are stored and
 * applied later, because sizing and rendering stop early while the layers are null. CreateTexture
 * turns raw RGBA lobby avatar data into a texture that can be passed to SetProfile.
 */
using System;
using ButlersMansion.Platform.Steam;
using Godot;

namespace ButlersMansion.UI.Steam;

public partial class SteamAvatar : Control
{
    private const string AvatarFramePath = "res://assets/textures/ui/V7/lobby/lobby_assets__avatar_frame_empty__transparent_ui_512.png";
    private const string HostFramePath = "res://assets/textures/ui/V7/lobby/lobby_assets__avatar_frame_host__transparent_ui_512.png";
    private Texture2D? _avatarFrame;
    private Texture2D? _hostFrame;
    private Texture2D? _avatarTexture;
    private TextureRect? _baseFrameRect;
    private TextureRect? _avatarRect;
    private TextureRect? _hostFrameRect;
    private Label? _initialLabel;
    private string _displayName = string.Empty;
    private bool _isHost;

    public int PortraitSize { get; private set; } = 64;
    public int AvatarInset { get; private set; } = 8;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
        _avatarFrame = ResourceLoader.Load<Texture2D>(AvatarFramePath);
        _hostFrame = ResourceLoader.Load<Texture2D>(HostFramePath);
        BuildLayers();
        ApplySizing();
        Render();
    }

    public void Configure(int portraitSize, int avatarInset)
    {
        PortraitSize = Math.Max(1, portraitSize);
        // Keeps the inset below half the size so some inner area remains: size 64 allows at most
        // 31, leaving a 2-pixel centre, and size 1 allows 0.
        var maxInset = Math.Max(0, (PortraitSize / 2) - 1);
        AvatarInset = Math.Clamp(avatarInset, 0, maxInset);
        ApplySizing();
    }

    public void SetProfile(string displayName, Texture2D? avatarTexture, bool isHost)
    {
        _displayName = displayName;
        _avatarTexture = avatarTexture;
        _isHost = isHost;
        Render();
    }

    public static Texture2D? CreateTexture(SteamLobbyAvatarImage avatar)
    {
        // Any exception while building the image or texture yields null, which SetProfile treats
        // the same as having no avatar.
        try
        {
            var image = Image.CreateFromData(avatar.Width, avatar.Height, false, Image.Format.Rgba8, avatar.Rgba);
            return ImageTexture.CreateFromImage(image);
        }
        catch
        {
            return null;
        }
    }

    private void BuildLayers()
    {
        // Returns early once the layers exist, so repeated calls never add duplicate children.
        if (_baseFrameRect is not null)
        {
            return;
        }

        _baseFrameRect = CreateLayer(TextureRect.StretchModeEnum.Scale, 0);
        AddChild(_baseFrameRect);
        _avatarRect = CreateLayer(TextureRect.StretchModeEnum.KeepAspectCovered, 1);
        AddChild(_avatarRect);
        _initialLabel = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
            ZIndex = 2,
        };
        _initialLabel.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_initialLabel);
        _hostFrameRect = CreateLayer(TextureRect.StretchModeEnum.Scale, 3);
        AddChild(_hostFrameRect);
    }

    private void ApplySizing()
    {
        CustomMinimumSize = new Vector2(PortraitSize, PortraitSize);
        if (_avatarRect is null || _initialLabel is null)
        {
            return;
        }

        ApplyInset(_avatarRect);
        ApplyInset(_initialLabel);
        // The font is a quarter of the portrait size with a floor of 12: size 64 gives 16, and
        // size 40 gives 10, which is raised to 12.
        _initialLabel.AddThemeFontSizeOverride("font_size", Math.Max(12, PortraitSize / 4));
    }

    private void Render()
    {
        if (_baseFrameRect is null || _avatarRect is null || _hostFrameRect is null || _initialLabel is null)
        {
            return;
        }

        var hasAvatar = _avatarTexture is not null;
        // The host frame replaces the plain frame rather than covering it; a host whose frame
        // texture failed to load falls back to the plain frame.
        var showHostFrame = _isHost && _hostFrame is not null;
        _baseFrameRect.Texture = _avatarFrame;
        _baseFrameRect.Visible = !showHostFrame && _avatarFrame is not null;
        _avatarRect.Texture = _avatarTexture;
        _avatarRect.Visible = hasAvatar;
        _hostFrameRect.Texture = _hostFrame;
        _hostFrameRect.Visible = showHostFrame;
        _initialLabel.Text = InitialFor(_displayName);
        // The initial only appears when there is no avatar picture, acting as its placeholder.
        _initialLabel.Visible = !hasAvatar;
    }

    private static TextureRect CreateLayer(TextureRect.StretchModeEnum stretchMode, int zIndex)
    {
        var layer = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = stretchMode,
            MouseFilter = MouseFilterEnum.Ignore,
            ZIndex = zIndex,
        };
        // Every layer first fills the whole control; the frames keep this, while the avatar and
        // label are later shrunk by ApplyInset.
        layer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        return layer;
    }

    private void ApplyInset(Control control)
    {
        control.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Each edge moves inward by the inset, so size 64 with inset 8 leaves a 48 by 48 area.
        control.OffsetLeft = AvatarInset;
        control.OffsetTop = AvatarInset;
        control.OffsetRight = -AvatarInset;
        control.OffsetBottom = -AvatarInset;
    }

    private static string InitialFor(string displayName)
    {
        // Uses the first letter or digit, uppercased, and skips any leading spaces or symbols, so
        // " _bob" gives "B"; an empty or symbol-only name gives "?".
        foreach (var character in displayName)
        {
            if (char.IsLetterOrDigit(character))
            {
                return char.ToUpperInvariant(character).ToString();
            }
        }

        return "?";
    }
}
