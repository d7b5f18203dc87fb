/*
 * Replaces the system mouse cursors with scaled custom textures and gives UI controls a cursor
 * shape based on their type. On ready it loads each cursor image, shrinks it by CursorScale and
 * registers it for one shape. It then walks the whole scene tree, and repeats that walk about
 * every half second from _Process so that controls added later get a shape too. Controls that
 * received a shape are tagged with metadata so later walks skip them.
 */
using Godot;

namespace ButlersMansion.UI.Cursor;

public partial class UiCursorManager : Node
{
    private const float CursorScale = 0.48f;
    private const string ConfiguredMeta = "ui_cursor_configured";
    private const double RescanIntervalSeconds = 0.5;
    private const string ArrowCursorPath = "res://assets/textures/ui/V7/UI_v7__cursor_arrow_64__transparent_ui_64.png";
    private const string HandCursorPath = "res://assets/textures/ui/V7/UI_v7__cursor_hand_64__transparent_ui_64.png";
    private const string TextCursorPath = "res://assets/textures/ui/V7/UI_v7__cursor_text_64__transparent_ui_64.png";
    private const string DragCursorPath = "res://assets/textures/ui/V7/UI_v7__cursor_drag_64__transparent_ui_64.png";
    private const string CrosshairCursorPath = "res://assets/textures/ui/V7/UI_v7__cursor_crosshair_64__transparent_ui_64.png";
    /// <summary>
    /// Starts at zero, so the first _Process call rescans at once, and later rescans follow every
    /// RescanIntervalSeconds.
    /// </summary>
    private double _rescanRemaining;

    public override void _Ready()
    {
        ConfigureCustomCursors();
        ScanUiTree();
    }

    public override void _Process(double delta)
    {
        _rescanRemaining -= delta;
        if (_rescanRemaining > 0.0)
            return;

        _rescanRemaining = RescanIntervalSeconds;
        ScanUiTree();
    }

    private static void ConfigureCustomCursors()
    {
        SetCursor(Input.CursorShape.Arrow, ArrowCursorPath, new Vector2(5f, 5f));
        SetCursor(Input.CursorShape.PointingHand, HandCursorPath, new Vector2(18f, 7f));
        SetCursor(Input.CursorShape.Ibeam, TextCursorPath, new Vector2(32f, 32f));
        SetCursor(Input.CursorShape.Drag, DragCursorPath, new Vector2(32f, 32f));
        SetCursor(Input.CursorShape.Cross, CrosshairCursorPath, new Vector2(32f, 32f));
    }

    private static void SetCursor(Input.CursorShape shape, string path, Vector2 hotspot)
    {
        var texture = ResourceLoader.Load<Texture2D>(path, cacheMode: ResourceLoader.CacheMode.Reuse);
        if (texture == null)
        {
            GD.PushWarning($"Missing UI cursor asset: {path}");
            return;
        }

        // The hotspot is given in unscaled pixels, so it is scaled by the same factor as the
        // image. For a 64 px image, the hotspot (32, 32) becomes (15.36, 15.36) on a 31 px cursor.
        Input.SetCustomMouseCursor(CreateScaledCursor(texture), shape, hotspot * CursorScale);
    }

    private static ImageTexture CreateScaledCursor(Texture2D texture)
    {
        var image = texture.GetImage();
        // At 0.48, a 64 px side becomes 30.72 and rounds to 31; Max keeps very small images at
        // least one pixel on each side.
        var targetSize = new Vector2I(
            Mathf.Max(1, Mathf.RoundToInt(image.GetWidth() * CursorScale)),
            Mathf.Max(1, Mathf.RoundToInt(image.GetHeight() * CursorScale)));

        image.Resize(targetSize.X, targetSize.Y, Image.Interpolation.Lanczos);
        return ImageTexture.CreateFromImage(image);
    }

    private void ScanUiTree()
    {
        // The scan is skipped when there is no tree or root.
        var root = GetTree()?.Root;
        if (root == null)
            return;

        ApplyCursorShapes(root);
    }

    private static void ApplyCursorShapes(Node node)
    {
        if (node is Control control)
            ApplyControlCursorShape(control);

        foreach (var child in node.GetChildren())
            ApplyCursorShapes(child);
    }

    private static void ApplyControlCursorShape(Control control)
    {
        // Tagged controls are skipped, so a shape that other code sets later is not overwritten on
        // the next rescan.
        if (control.HasMeta(ConfiguredMeta))
            return;

        if (control is LineEdit or TextEdit)
        {
            control.MouseDefaultCursorShape = Control.CursorShape.Ibeam;
        }
        else if (control is HSlider or VSlider or HScrollBar or VScrollBar)
        {
            control.MouseDefaultCursorShape = Control.CursorShape.Drag;
        }
        else if (control is BaseButton or ItemList or Tree)
        {
            control.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        }
        else
        {
            // Controls matching none of the types return here untagged, so every rescan checks
            // them again.
            return;
        }

        control.SetMeta(ConfiguredMeta, true);
    }
}
