/*
 * Immutable bundle of the six measurements that make up one escape-menu layout.
 */
using Godot;

namespace ButlersMansion.UI.Match
{
    public readonly record struct EscMenuLayoutResult(
        Vector2 DockOrigin,
        Vector2 DockSize,
        float ContentWidth,
        float SteamWidth,
        Vector2 SettingsSize,
        float NavbarHeight);
}
