using ButlersMansion.Core.Settings;

namespace ButlersMansion.UI.Match.State;

/// <summary>
/// Puro estado visual de la UI de jugador.
/// No contiene nodos Godot, red, input, inventario ni estado de partida.
/// </summary>
public sealed record HudLayoutState(
    float EdgeMarginX,
    float EdgeMarginY)
{
    /// <summary>
    /// Fallback margins of 22 on both axes, used when no settings are applied.
    /// </summary>
    public static HudLayoutState Default { get; } = new(
        EdgeMarginX: HudSettings.DefaultEdgeMargin,
        EdgeMarginY: HudSettings.DefaultEdgeMargin);

    /// <summary>
    /// Both values pass through the HudSettings clamps, so layout never receives margins outside
    /// their allowed range.
    /// </summary>
    public static HudLayoutState From(HudSettings settings)
    {
        return new HudLayoutState(
            EdgeMarginX: HudSettings.ClampEdgeMarginX(settings.EdgeMarginX),
            EdgeMarginY: HudSettings.ClampEdgeMarginY(settings.EdgeMarginY));
    }
}
