using System.Collections.Generic;
using ButlersMansion.Core.Logging;
using Godot;

namespace ButlersMansion.Match.Wardrobe;

/// <summary>
/// Resolves garment mesh and skin assets independently. Meshes may be exported as
/// <see cref="Mesh"/> resources or, for imported content, scenes containing a
/// <see cref="MeshInstance3D"/>; skins are plain Godot resources.
/// </summary>
public static class WardrobeGarmentLoader
{
    private static readonly Dictionary<string, Mesh?> MeshCache = new();
    private static readonly Dictionary<string, Skin?> SkinCache = new();

    public static (Mesh? Mesh, Skin? Skin) Load(WardrobeGarment garment)
        => (LoadMesh(garment.MeshResourcePath), LoadSkin(garment.SkinResourcePath));

    public static void ClearCache()
    {
        MeshCache.Clear();
        SkinCache.Clear();
    }

    /// <summary>
    /// Tries the path as a Mesh first, then as a scene, taking the first MeshInstance3D mesh found
    /// depth-first.
    /// </summary>
    public static Mesh? LoadMesh(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        if (MeshCache.TryGetValue(path, out var cached))
            return cached;

        var direct = ResourceLoader.Load<Mesh>(path);
        if (direct != null)
        {
            MeshCache[path] = direct;
            return direct;
        }

        var scene = ResourceLoader.Load<PackedScene>(path);
        if (scene == null)
        {
            Log.Warn("Wardrobe", $"Garment mesh not found at '{path}'");
            // Misses are cached as null too, so a bad path warns once and is not loaded again
            // until ClearCache.
            MeshCache[path] = null;
            return null;
        }

        var instance = scene.Instantiate();
        var mesh = FindFirstMesh(instance);
        // The instance is only needed to reach the mesh resource and is queued for freeing
        // afterwards.
        instance.QueueFree();
        if (mesh == null)
            Log.Warn("Wardrobe", $"Garment scene '{path}' has no MeshInstance3D");
        MeshCache[path] = mesh;
        return mesh;
    }

    public static Skin? LoadSkin(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        if (SkinCache.TryGetValue(path, out var cached))
            return cached;

        // Skin paths may name an image (a .png texture), which is no Skin; only a Skin resource is
        // taken, anything else counts as no skin.
        var skin = ResourceLoader.Load(path) as Skin;
        if (skin == null)
            Log.Warn("Wardrobe", $"Garment skin at '{path}' is missing or not a Skin resource");
        SkinCache[path] = skin;
        return skin;
    }

    private static Mesh? FindFirstMesh(Node node)
    {
        if (node is MeshInstance3D mi && mi.Mesh != null)
            return mi.Mesh;
        foreach (Node child in node.GetChildren())
        {
            var found = FindFirstMesh(child);
            if (found != null)
                return found;
        }
        return null;
    }
}
