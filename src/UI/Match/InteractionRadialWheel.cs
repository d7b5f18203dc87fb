/*
 * Draws a radial selection wheel: a ring split into equal sectors around a center disc, with one
 * sector or the center highlighted and an optional pointer marker. Callers push state through
 * Configure, which queues a redraw; _Draw then derives radii from the current control size and
 * paints the backdrop, sector fills, rims, separators and pointer in that order. Sector fills are
 * polygons from BuildSectorPoints, while the highlighted sector gets a separate arc-and-line
 * outline.
 */
using System.Collections.Generic;
using Godot;

namespace ButlersMansion.UI.Match;

public partial class InteractionRadialWheel : Control
{
    /// <summary>
    /// Segments per sector arc, used by both the fill polygon and the highlight outline; each fill
    /// polygon has 2 * (64 + 1) = 130 points.
    /// </summary>
    private const int ArcSteps = 64;

    public int EntryCount { get; private set; }
    /// <summary>
    /// Only a value equal to a sector index highlights that sector; any negative value highlights
    /// the center disc instead.
    /// </summary>
    public int HighlightedIndex { get; private set; } = -1;
    public float CenterRadius { get; private set; } = 72f;
    public Vector2 PointerOffset { get; private set; } = Vector2.Zero;

    public static float ComputeOuterRadius(Vector2 size)
    {
        // Uses 24% of the shorter side, clamped to 120..210 px: 600x400 gives 96, raised to 120;
        // 1000x900 gives 216, lowered to 210.
        return Mathf.Clamp(Mathf.Min(size.X, size.Y) * 0.24f, 120f, 210f);
    }

    public void Configure(int entryCount, int highlightedIndex, float centerRadius, Vector2 pointerOffset)
    {
        // A negative count becomes 0, which makes _Draw return before drawing anything. The
        // highlight index is stored unchecked, so an index past the last sector highlights neither
        // a sector nor the center.
        EntryCount = Mathf.Max(0, entryCount);
        HighlightedIndex = highlightedIndex;
        CenterRadius = centerRadius;
        PointerOffset = pointerOffset;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (EntryCount <= 0)
        {
            return;
        }

        var center = Size * 0.5f;
        var outerRadius = ComputeOuterRadius(Size);
        // Keeps the hole between 48 px and 58% of the outer radius; with an outer radius of 120
        // the cap is 69.6, so the default 72 draws as 69.6.
        var innerRadius = Mathf.Clamp(CenterRadius, 48f, outerRadius * 0.58f);
        var segmentAngle = (float)Mathf.Tau / EntryCount;

        DrawCircle(center, outerRadius + 8f, new Color(0.015f, 0.012f, 0.01f, 0.36f));

        for (var index = 0; index < EntryCount; index++)
        {
            // Sector 0 is centered straight up (-π/2, since screen y grows downward) and later
            // indices advance clockwise; with 4 entries sector 1 is centered at angle 0, pointing
            // right.
            var rowCenter = -(float)Mathf.Pi * 0.5f + index * segmentAngle;
            var startAngle = rowCenter - segmentAngle * 0.5f;
            var endAngle = rowCenter + segmentAngle * 0.5f;
            var isHighlighted = index == HighlightedIndex;
            var fill = isHighlighted
                ? new Color(0.18f, 0.14f, 0.1f, 0.58f)
                : new Color(0.075f, 0.06f, 0.05f, 0.54f);

            DrawSector(center, innerRadius, outerRadius, startAngle, endAngle, fill);

            if (isHighlighted)
            {
                DrawSectorOutline(
                    center,
                    innerRadius,
                    outerRadius,
                    startAngle,
                    endAngle,
                    new Color(0.78f, 0.62f, 0.38f, 0.9f),
                    1.6f
                );
            }
        }

        var resetHighlighted = HighlightedIndex < 0;
        DrawCircle(
            center,
            innerRadius - 2f,
            resetHighlighted
                ? new Color(0.14f, 0.105f, 0.075f, 0.72f)
                : new Color(0.02f, 0.017f, 0.014f, 0.78f)
        );
        DrawArc(center, outerRadius, 0f, (float)Mathf.Tau, 128, new Color(0.5f, 0.39f, 0.24f, 0.55f), 1.2f, true);
        DrawArc(
            center,
            innerRadius,
            0f,
            (float)Mathf.Tau,
            128,
            resetHighlighted ? new Color(0.78f, 0.62f, 0.38f, 0.82f) : new Color(0.5f, 0.39f, 0.24f, 0.55f),
            resetHighlighted ? 1.8f : 1.2f,
            true
        );

        for (var index = 0; index < EntryCount; index++)
        {
            // Offsetting by half a segment puts each line on a sector's start edge, the same angle
            // as startAngle in the first loop.
            var boundaryAngle = -(float)Mathf.Pi * 0.5f + (index - 0.5f) * segmentAngle;
            var direction = new Vector2(Mathf.Cos(boundaryAngle), Mathf.Sin(boundaryAngle));
            DrawLine(center + direction * innerRadius, center + direction * outerRadius, new Color(0.45f, 0.34f, 0.22f, 0.46f), 0.8f, true);
        }

        // Skips the pointer while it is within 2 px of the center (length squared 4).
        if (PointerOffset.LengthSquared() > 4f)
        {
            var clampedPointer = PointerOffset;
            var maxPointerDistance = outerRadius + 22f;
            // Keeps the marker at most 22 px beyond the outer rim while preserving its direction.
            if (clampedPointer.Length() > maxPointerDistance)
            {
                clampedPointer = clampedPointer.Normalized() * maxPointerDistance;
            }

            var pointerPosition = center + clampedPointer;
            DrawLine(center, pointerPosition, new Color(0.78f, 0.62f, 0.38f, 0.22f), 1f, true);
            DrawCircle(pointerPosition, 3f, new Color(0.82f, 0.68f, 0.46f, 0.72f));
        }
    }

    private void DrawSector(
        Vector2 center,
        float innerRadius,
        float outerRadius,
        float startAngle,
        float endAngle,
        Color fill
    )
    {
        var polygon = BuildSectorPoints(center, innerRadius, outerRadius, startAngle, endAngle);
        DrawColoredPolygon(polygon, fill);
    }

    private void DrawSectorOutline(
        Vector2 center,
        float innerRadius,
        float outerRadius,
        float startAngle,
        float endAngle,
        Color color,
        float width
    )
    {
        DrawArc(center, outerRadius, startAngle, endAngle, ArcSteps, color, width, true);
        DrawArc(center, innerRadius, startAngle, endAngle, ArcSteps, color, width, true);

        var startDirection = new Vector2(Mathf.Cos(startAngle), Mathf.Sin(startAngle));
        var endDirection = new Vector2(Mathf.Cos(endAngle), Mathf.Sin(endAngle));
        DrawLine(center + startDirection * innerRadius, center + startDirection * outerRadius, color, width, true);
        DrawLine(center + endDirection * innerRadius, center + endDirection * outerRadius, color, width, true);
    }

    private static Vector2[] BuildSectorPoints(
        Vector2 center,
        float innerRadius,
        float outerRadius,
        float startAngle,
        float endAngle
    )
    {
        var points = new List<Vector2>(ArcSteps * 2 + 2);

        for (var step = 0; step <= ArcSteps; step++)
        {
            var t = step / (float)ArcSteps;
            var angle = Mathf.Lerp(startAngle, endAngle, t);
            points.Add(center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * outerRadius);
        }

        // Walks the inner arc backward so the points run around the ring shape in one direction
        // and the polygon edges do not cross.
        for (var step = ArcSteps; step >= 0; step--)
        {
            var t = step / (float)ArcSteps;
            var angle = Mathf.Lerp(startAngle, endAngle, t);
            points.Add(center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * innerRadius);
        }

        return points.ToArray();
    }
}
