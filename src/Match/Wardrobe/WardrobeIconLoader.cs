/*
 * Loads garment icon textures by path with a per-path cache, and uses one lazily built placeholder
 * when a path is blank or fails to load.
 */
using System.Collections.Generic;
using ButlersMansion.Core.Logging;
using Godot;

namespace ButlersMansion.Match.Wardrobe;

public static class WardrobeIconLoader
{
    public const int IconSize = 96;

    private static readonly Dictionary<string, Texture2D?> Cache = new();
    private static ImageTexture? s_placeholder;

    public static Texture2D? Load(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return GetPlaceholder();
        if (Cache.TryGetValue(path, out var cached))
            return cached;

        var texture = ResourceLoader.Load<Texture2D>(path);
        if (texture == null)
        {
            Log.Warn("Wardrobe", $"Garment icon not found at '{path}'");
            // Caching the placeholder for a failed path means the warning is logged only once per
            // path until ClearCache.
            Cache[path] = GetPlaceholder();
            return Cache[path];
        }

        Cache[path] = texture;
        return texture;
    }

    /// <summary>
    /// Clears the loaded icons only; the placeholder texture is kept.
    /// </summary>
    public static void ClearCache() => Cache.Clear();

    public static Texture2D GetPlaceholder()
    {
        if (s_placeholder != null)
            return s_placeholder;

        var image = Image.CreateEmpty(IconSize, IconSize, false, Image.Format.Rgba8);
        image.Fill(new Color(0.20f, 0.22f, 0.26f));
        var border = new Color(0.42f, 0.40f, 0.34f);
        // One loop over 0 to 95 paints the top, bottom, left and right edges, giving a one-pixel
        // border.
        for (int i = 0; i < IconSize; i++)
        {
            image.SetPixel(i, 0, border);
            image.SetPixel(i, IconSize - 1, border);
            image.SetPixel(0, i, border);
            image.SetPixel(IconSize - 1, i, border);
        }

        s_placeholder = ImageTexture.CreateFromImage(image);
        return s_placeholder;
    }
}
