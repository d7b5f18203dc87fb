/*
 * Marks an acoustic junction in a scene for a spatial audio zone, turns its exported settings into
 * a descriptor with out-of-range values corrected, and draws a line-mesh gizmo so the junction can
 * be seen while authoring. In the editor, _Process and _ValidateProperty rebuild the gizmo and
 * refresh the configuration warnings. In a running game, the node joins the
 * "audio_authoring_visuals" group and draws only after SetAudioDebugOverlayVisible(true). Each
 * redraw reuses one child MeshInstance3D holding an ImmediateMesh, clears it, and fills a single
 * Lines surface through the AddOctahedron, AddCircle and AddLine helpers. The warnings report the
 * same bad values that ToDescriptor quietly corrects.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ButlersMansion.Game.Audio;

/// <summary>
/// Scene-authored acoustic junction point for a spatial audio zone.
/// </summary>
[Tool]
[GlobalClass]
public partial class AudioJunction : Node3D
{
    /// <summary>
    /// Upper bound for both filter cutoffs, used by the warnings and by ClampCutoff, so a clamped
    /// cutoff always fits in a ushort.
    /// </summary>
    private const int MaxFilterCutoffHz = 23999;
    private static readonly Color JunctionVisualColor = new(0.95f, 0.30f, 1.0f, 1.0f);
    private static readonly Color RangeVisualColor = new(0.45f, 0.20f, 0.55f, 1.0f);
    /// <summary>
    /// The child is looked up by this name before a new one is created, so repeated refreshes reuse
    /// the same gizmo node.
    /// </summary>
    private const string AuthoringVisualNodeName = "__AudioJunctionAuthoringVisual";

    private MeshInstance3D? _authoringVisual;
    private ImmediateMesh? _authoringVisualMesh;
    /// <summary>
    /// Changed only by SetAudioDebugOverlayVisible; at runtime the gizmo is drawn only while this
    /// is true.
    /// </summary>
    private bool _debugOverlayVisible;

    [ExportGroup("Audio Junction")]
    [Export] public string ZoneId { get; set; } = string.Empty;
    [Export] public float MaxLinkDistance { get; set; } = 15f;
    [Export] public float DbLoss { get; set; }
    [Export] public int LowPassCutoffHz { get; set; }
    /// <summary>
    /// The warning check treats 0 on either cutoff as that filter being off.
    /// </summary>
    [Export] public int HighPassCutoffHz { get; set; }

    [ExportGroup("Authoring Visuals")]
    [Export] public bool ShowAuthoringVisuals { get; set; } = true;
    [Export] public bool ShowAuthoringVisualsInDebugGame { get; set; } = true;
    [Export] public bool ShowMaxLinkRange { get; set; }
    [Export] public float AuthoringVisualSize { get; set; } = 0.26f;

    public override void _Ready()
    {
        // Only a running game joins the group; editor instances stay out of it.
        if (!Engine.IsEditorHint())
        {
            AddToGroup("audio_authoring_visuals");
        }
        // This first draw usually hides nothing at runtime, because the debug overlay flag starts
        // false.
        RefreshAuthoringVisual();
    }

    public override void _ExitTree()
    {
        if (!Engine.IsEditorHint())
        {
            RemoveFromGroup("audio_authoring_visuals");
        }
    }

    public override void _Process(double delta)
    {
        if (Engine.IsEditorHint())
        {
            // Rebuilding every editor frame makes edits to the exported values show up
            // immediately.
            RefreshAuthoringVisual();
        }
    }

    public AudioJunctionDescriptor ToDescriptor()
    {
        // Distance, loss and cutoffs are corrected here, so consumers never receive NaN, negative
        // or out-of-range values even when warnings are showing.
        return new AudioJunctionDescriptor(
            GetPath().ToString(),
            Name,
            ZoneId?.Trim() ?? string.Empty,
            GlobalPosition,
            EffectiveMaxLinkDistance,
            new AudioJunctionAcousticProfile(
                EffectiveDbLoss,
                ClampCutoff(LowPassCutoffHz),
                ClampCutoff(HighPassCutoffHz)));
    }

    public override string[] _GetConfigurationWarnings()
    {
        var warnings = new List<string>();

        if (!float.IsFinite(MaxLinkDistance) || MaxLinkDistance <= 0f)
        {
            warnings.Add("MaxLinkDistance should be a finite value greater than zero.");
        }

        if (!float.IsFinite(DbLoss) || DbLoss < 0f)
        {
            warnings.Add("DbLoss should be a finite value greater than or equal to zero.");
        }

        AddCutoffWarning(warnings, nameof(LowPassCutoffHz), LowPassCutoffHz);
        AddCutoffWarning(warnings, nameof(HighPassCutoffHz), HighPassCutoffHz);

        // For example, a low-pass of 800 with a high-pass of 1200 warns; a 0 on either side skips
        // this check.
        if (LowPassCutoffHz > 0 && HighPassCutoffHz > 0 && HighPassCutoffHz >= LowPassCutoffHz)
        {
            warnings.Add("HighPassCutoffHz should stay below LowPassCutoffHz when both filters are enabled.");
        }

        return warnings.ToArray();
    }

    /// <summary>
    /// Used only as a refresh hook; the property dictionary is left unchanged.
    /// </summary>
    public override void _ValidateProperty(Godot.Collections.Dictionary property)
    {
        if (Engine.IsEditorHint())
        {
            RefreshAuthoringVisual();
            UpdateConfigurationWarnings();
        }
    }

    public void SetAudioDebugOverlayVisible(bool visible)
    {
        _debugOverlayVisible = visible;
        RefreshAuthoringVisual();
    }

    /// <summary>
    /// NaN or infinity becomes 8; 0 or -3 becomes 0.01; 15 stays 15.
    /// </summary>
    private float EffectiveMaxLinkDistance =>
        !float.IsFinite(MaxLinkDistance)
            ? 8f
            : Mathf.Max(0.01f, MaxLinkDistance);

    /// <summary>
    /// A negative value such as -2, or any non-finite value, becomes 0.
    /// </summary>
    private float EffectiveDbLoss =>
        !float.IsFinite(DbLoss)
            ? 0f
            : Mathf.Max(0f, DbLoss);

    private void RefreshAuthoringVisual()
    {
        if (!ShouldShowAuthoringVisual())
        {
            // The existing child is hidden rather than freed, so it can be shown again later
            // without rebuilding the node.
            if (_authoringVisual != null)
            {
                _authoringVisual.Visible = false;
            }
            return;
        }

        EnsureAuthoringVisual();
        if (_authoringVisual == null || _authoringVisualMesh == null)
        {
            return;
        }

        _authoringVisual.Visible = true;
        // Clearing first makes each refresh replace the old lines instead of adding to them.
        _authoringVisualMesh.ClearSurfaces();
        _authoringVisualMesh.SurfaceBegin(Mesh.PrimitiveType.Lines);

        // For example, 0.01 becomes 0.05 and NaN falls back to 0.26.
        float size = float.IsFinite(AuthoringVisualSize)
            ? Mathf.Max(0.05f, AuthoringVisualSize)
            : 0.26f;
        AddOctahedron(Vector3.Zero, size, JunctionVisualColor);
        // With size 0.26, the stem runs from y -0.52 to 0.52 and is capped by a ring of radius
        // 0.13.
        AddLine(Vector3.Down * size * 2f, Vector3.Up * size * 2f, JunctionVisualColor);
        AddCircle(Vector3.Up * size * 2f, size * 0.5f, JunctionVisualColor);

        if (ShowMaxLinkRange)
        {
            // The ring lies in the node's local XZ plane, so the node's own scale and rotation
            // also apply to it.
            AddCircle(Vector3.Zero, EffectiveMaxLinkDistance, RangeVisualColor);
        }

        _authoringVisualMesh.SurfaceEnd();
    }

    private bool ShouldShowAuthoringVisual()
    {
        if (!ShowAuthoringVisuals)
        {
            return false;
        }
        if (Engine.IsEditorHint())
        {
            return true;
        }
        // At runtime, all three conditions must hold.
        return _debugOverlayVisible
            && ShowAuthoringVisualsInDebugGame
            && (OS.IsDebugBuild() || OS.HasFeature("editor"));
    }

    private void EnsureAuthoringVisual()
    {
        // IsInstanceValid catches a child that has been freed while this field still refers to it.
        if (_authoringVisual != null && GodotObject.IsInstanceValid(_authoringVisual))
        {
            return;
        }

        _authoringVisual = GetNodeOrNull<MeshInstance3D>(AuthoringVisualNodeName);
        if (_authoringVisual == null)
        {
            _authoringVisual = new MeshInstance3D
            {
                Name = AuthoringVisualNodeName,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                MaterialOverride = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    VertexColorUseAsAlbedo = true,
                    NoDepthTest = true,
                },
            };
            // No Owner is set, so the gizmo child is not saved into the scene file.
            AddChild(_authoringVisual, false, InternalMode.Disabled);
        }

        // A same-named child that holds some other mesh type gets a new ImmediateMesh in its
        // place.
        _authoringVisualMesh = _authoringVisual.Mesh as ImmediateMesh;
        if (_authoringVisualMesh != null)
        {
            return;
        }

        _authoringVisualMesh = new ImmediateMesh();
        _authoringVisual.Mesh = _authoringVisualMesh;
    }

    /// <summary>
    /// Three axis-aligned lines, each 2 * size long, crossing at center.
    /// </summary>
    private void AddCross(Vector3 center, float size, Color color)
    {
        AddLine(center + Vector3.Left * size, center + Vector3.Right * size, color);
        AddLine(center + Vector3.Forward * size, center + Vector3.Back * size, color);
        AddLine(center + Vector3.Down * size, center + Vector3.Up * size, color);
    }

    /// <summary>
    /// Six vertices sit at ±size on each axis. The twelve edges are four from the top vertex, four
    /// from the bottom vertex and four around the equator.
    /// </summary>
    private void AddOctahedron(Vector3 center, float size, Color color)
    {
        Vector3 right = center + Vector3.Right * size;
        Vector3 left = center + Vector3.Left * size;
        Vector3 above = center + Vector3.Up * size;
        Vector3 below = center + Vector3.Down * size;
        Vector3 back = center + Vector3.Back * size;
        Vector3 front = center + Vector3.Forward * size;

        AddLine(above, right, color);
        AddLine(above, back, color);
        AddLine(above, left, color);
        AddLine(above, front, color);

        AddLine(below, right, color);
        AddLine(below, back, color);
        AddLine(below, left, color);
        AddLine(below, front, color);

        AddLine(right, back, color);
        AddLine(back, left, color);
        AddLine(left, front, color);
        AddLine(front, right, color);
    }

    private void AddCircle(Vector3 center, float radius, Color color)
    {
        // A non-finite or non-positive radius draws nothing, which also keeps NaN out of the mesh.
        if (!float.IsFinite(radius) || radius <= 0f)
        {
            return;
        }

        const int segments = 48;
        Vector3 previous = center + new Vector3(radius, 0f, 0f);
        // Starting at angle 0 and ending at index 48 (angle Tau) brings the last segment back to
        // the start point and closes the ring.
        for (int index = 1; index <= segments; index++)
        {
            float angle = Mathf.Tau * index / segments;
            Vector3 next = center + new Vector3(
                Mathf.Cos(angle) * radius,
                0f,
                Mathf.Sin(angle) * radius);
            AddLine(previous, next, color);
            previous = next;
        }
    }

    private void AddLine(Vector3 from, Vector3 to, Color color)
    {
        if (_authoringVisualMesh == null)
        {
            return;
        }
        // The color is set before each vertex because ImmediateMesh applies the current color to
        // the next added vertex; in Lines mode, each pair of vertices forms one segment.
        _authoringVisualMesh.SurfaceSetColor(color);
        _authoringVisualMesh.SurfaceAddVertex(from);
        _authoringVisualMesh.SurfaceSetColor(color);
        _authoringVisualMesh.SurfaceAddVertex(to);
    }

    private static void AddCutoffWarning(List<string> warnings, string fieldName, int cutoffHz)
    {
        if (cutoffHz < 0 || cutoffHz > MaxFilterCutoffHz)
        {
            warnings.Add($"{fieldName} should be between 0 and {MaxFilterCutoffHz} Hz.");
        }
    }

    private static ushort ClampCutoff(int cutoffHz)
    {
        // Clamping before the cast keeps the value inside ushort: -50 becomes 0, 30000 becomes
        // 23999, and 440 stays 440.
        return (ushort)Mathf.Clamp(cutoffHz, 0, MaxFilterCutoffHz);
    }
}
