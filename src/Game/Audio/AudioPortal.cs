/*
 * Describes an audio opening between two zones as a Godot node. ToDescriptor turns its exported
 * settings into an AudioPortalDescriptor, replacing or clamping bad values, while
 * _GetConfigurationWarnings reports the same problems in the editor. Front and back anchors come
 * either from a symmetric offset along the node's forward axis or from custom local offsets.
 * World-space anchors go into the descriptor, and local-space anchors drive a line-drawn marker.
 * That marker is a child MeshInstance3D whose ImmediateMesh is rebuilt on every refresh: each
 * editor frame and property validation, and at runtime on _Ready and on
 * SetAudioDebugOverlayVisible.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ButlersMansion.Game.Audio;

/// <summary>
/// Lightweight portal authoring node for partial-opening audio leakage.
///
/// The node exports DB loss plus low-pass/high-pass cutoff profiles for its open and closed states.
/// </summary>
[Tool]
[GlobalClass]
public partial class AudioPortal : Node3D
{
    /// <summary>
    /// Shared upper bound for the cutoff warnings and ClampCutoff; it fits in a ushort, so the cast
    /// in ClampCutoff cannot overflow.
    /// </summary>
    private const int MaxFilterCutoffHz = 23999;

    /// <summary>
    /// EnsureAuthoringVisual looks up a child with this name first, so an existing marker child is
    /// reused rather than duplicated.
    /// </summary>
    private const string AuthoringVisualNodeName = "__AudioPortalAuthoringVisual";
    private static readonly Color CenterVisualColor = new Color(1.0f, 0.9f, 0.15f, 1.0f);
    private static readonly Color FrontAnchorVisualColor = new Color(0.15f, 1.0f, 0.75f, 1.0f);
    private static readonly Color BackAnchorVisualColor = new Color(0.2f, 0.55f, 1.0f, 1.0f);
    private static readonly Color CrossingVisualColor = new Color(0.15f, 0.85f, 1.0f, 1.0f);
    private static readonly Color RangeVisualColor = new Color(0.15f, 0.35f, 0.55f, 1.0f);
    private MeshInstance3D? _authoringVisual;
    private ImmediateMesh? _authoringVisualMesh;
    /// <summary>
    /// Set only by SetAudioDebugOverlayVisible; it gates the marker at runtime but is ignored in
    /// the editor.
    /// </summary>
    private bool _debugOverlayVisible;


    /// <summary>
    /// Distance from the node origin to each anchor along the forward axis, used only when custom
    /// offsets are off; NaN or infinity falls back to 0.5, and anything else is raised to at least
    /// 0.01.
    /// </summary>
    [ExportGroup("Portal")]
    [Export]
    public float AnchorOffset { get; set; } = 0.5f;

    /// <summary>
    /// When true, anchors come from the two local offsets transformed by the global basis, and
    /// AnchorOffset is ignored.
    /// </summary>
    [Export]
    public bool UseCustomAnchorOffsets { get; set; }

    [Export]
    public Vector3 FrontAnchorLocalOffset { get; set; } = Vector3.Zero;

    [Export]
    public Vector3 BackAnchorLocalOffset { get; set; } = Vector3.Zero;

    [Export]
    public string DoorObjectId { get; set; } = string.Empty;

    [Export]
    public string ZoneA { get; set; } = string.Empty;

    [Export]
    public string ZoneB { get; set; } = string.Empty;

    [Export]
    public float MaxLinkDistance { get; set; } = 15.0f;

    [ExportGroup("Authoring Visuals")]
    [Export]
    public bool ShowAuthoringVisuals { get; set; } = true;

    [Export]
    public bool ShowAuthoringVisualsInDebugGame { get; set; } = true;

    [Export]
    public bool ShowMaxLinkRange { get; set; }

    [Export]
    public float AuthoringVisualSize { get; set; } = 0.22f;

    [ExportGroup("Open Profile")]
    [Export]
    public float OpenDbLoss { get; set; }

    /// <summary>
    /// The warnings treat 0 as a disabled filter; ToDescriptor clamps every cutoff into 0..23999.
    /// </summary>
    [Export]
    public int OpenLowPassCutoffHz { get; set; }

    [Export]
    public int OpenHighPassCutoffHz { get; set; }

    [ExportGroup("Closed Profile")]
    [Export]
    public AudioPortalClosedMode ClosedMode { get; set; }

    [Export]
    public float ClosedDbLoss { get; set; } = 16.0f;

    [Export]
    public int ClosedLowPassCutoffHz { get; set; } = 1200;

    [Export]
    public int ClosedHighPassCutoffHz { get; set; }

    public override void _Ready()
    {
        // Joins the group only at runtime, paired with the removal in _ExitTree.
        if (!Engine.IsEditorHint())
        {
            AddToGroup("audio_authoring_visuals");
        }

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
        // Rebuilds the marker every editor frame so inspector edits show at once; at runtime there
        // is no per-frame redraw.
        if (Engine.IsEditorHint())
        {
            RefreshAuthoringVisual();
        }
    }

    public AudioPortalDescriptor ToDescriptor()
    {
        // Anchors are resolved from the current global transform, so the descriptor reflects where
        // the node is when this is called.
        var (frontAnchor, backAnchor) = ResolveAnchors();
        return new AudioPortalDescriptor(
            GetPath().ToString(),
            Name,
            DoorObjectId?.Trim() ?? string.Empty,
            ZoneA?.Trim() ?? string.Empty,
            ZoneB?.Trim() ?? string.Empty,
            frontAnchor,
            backAnchor,
            EffectiveMaxLinkDistance,
            new AudioPortalAcousticProfile(
                EffectiveOpenDbLoss,
                ClampCutoff(OpenLowPassCutoffHz),
                ClampCutoff(OpenHighPassCutoffHz)),
            new AudioPortalAcousticProfile(
                EffectiveClosedDbLoss,
                ClampCutoff(ClosedLowPassCutoffHz),
                ClampCutoff(ClosedHighPassCutoffHz)),
            ClosedMode);
    }

    public override string[] _GetConfigurationWarnings()
    {
        var warnings = new List<string>();

        // AnchorOffset is checked only when it is actually used.
        if (!UseCustomAnchorOffsets && (!float.IsFinite(AnchorOffset) || AnchorOffset <= 0.0f))
        {
            warnings.Add("AnchorOffset should be a finite value greater than zero.");
        }

        if (UseCustomAnchorOffsets)
        {
            if (!IsFinite(FrontAnchorLocalOffset))
            {
                warnings.Add("FrontAnchorLocalOffset should use finite values.");
            }

            if (!IsFinite(BackAnchorLocalOffset))
            {
                warnings.Add("BackAnchorLocalOffset should use finite values.");
            }

            // Overlap is tested only when both offsets are finite; 0.01 squared means anchors
            // closer than 0.1 units warn.
            if (IsFinite(FrontAnchorLocalOffset) && IsFinite(BackAnchorLocalOffset))
            {
                if (FrontAnchorLocalOffset.DistanceSquaredTo(BackAnchorLocalOffset) <= 0.01f)
                {
                    warnings.Add("Custom front/back anchor offsets should not overlap.");
                }
            }
        }

        if (!float.IsFinite(MaxLinkDistance) || MaxLinkDistance <= 0.0f)
        {
            warnings.Add("MaxLinkDistance should be a finite value greater than zero.");
        }

        // The inequality fires when exactly one zone is blank; the else branch then compares only
        // when both are filled, ordinally after trimming, so "Hall " equals "Hall" but "hall" does
        // not.
        if (string.IsNullOrWhiteSpace(ZoneA) != string.IsNullOrWhiteSpace(ZoneB))
        {
            warnings.Add("ZoneA and ZoneB should either both be filled or both be blank.");
        }
        else if (!string.IsNullOrWhiteSpace(ZoneA)
            && string.Equals(ZoneA.Trim(), ZoneB.Trim(), StringComparison.Ordinal))
        {
            warnings.Add("ZoneA and ZoneB are the same; a portal should cross between two different zones.");
        }

        if (!float.IsFinite(OpenDbLoss) || OpenDbLoss < 0.0f)
        {
            warnings.Add("OpenDbLoss should be a finite value greater than or equal to zero.");
        }

        if (!float.IsFinite(ClosedDbLoss) || ClosedDbLoss < 0.0f)
        {
            warnings.Add("ClosedDbLoss should be a finite value greater than or equal to zero.");
        }

        AddCutoffWarning(warnings, nameof(OpenLowPassCutoffHz), OpenLowPassCutoffHz);
        AddCutoffWarning(warnings, nameof(OpenHighPassCutoffHz), OpenHighPassCutoffHz);
        AddCutoffWarning(warnings, nameof(ClosedLowPassCutoffHz), ClosedLowPassCutoffHz);
        AddCutoffWarning(warnings, nameof(ClosedHighPassCutoffHz), ClosedHighPassCutoffHz);

        // Example: low-pass 1200 with high-pass 1200 warns, while high-pass 0 skips the check as
        // disabled.
        if (OpenLowPassCutoffHz > 0 && OpenHighPassCutoffHz > 0 && OpenHighPassCutoffHz >= OpenLowPassCutoffHz)
        {
            warnings.Add("OpenHighPassCutoffHz should stay below OpenLowPassCutoffHz when both filters are enabled.");
        }

        if (ClosedLowPassCutoffHz > 0 && ClosedHighPassCutoffHz > 0 && ClosedHighPassCutoffHz >= ClosedLowPassCutoffHz)
        {
            warnings.Add("ClosedHighPassCutoffHz should stay below ClosedLowPassCutoffHz when both filters are enabled.");
        }

        return warnings.ToArray();
    }

    /// <summary>
    /// Leaves the property untouched and uses each validation call as a hook to redraw and refresh
    /// warnings in the editor.
    /// </summary>
    public override void _ValidateProperty(Godot.Collections.Dictionary property)
    {
        if (!Engine.IsEditorHint())
        {
            return;
        }

        RefreshAuthoringVisual();
        UpdateConfigurationWarnings();
    }

    public void SetAudioDebugOverlayVisible(bool visible)
    {
        _debugOverlayVisible = visible;
        RefreshAuthoringVisual();
    }

    /// <summary>
    /// Example: -2 becomes 0.01 and NaN becomes 0.5; the other Effective properties follow the same
    /// pattern.
    /// </summary>
    private float EffectiveAnchorOffset => float.IsFinite(AnchorOffset)
        ? MathF.Max(0.01f, AnchorOffset)
        : 0.5f;

    private float EffectiveMaxLinkDistance => float.IsFinite(MaxLinkDistance)
        ? MathF.Max(0.01f, MaxLinkDistance)
        : 15.0f;

    /// <summary>
    /// Negative losses clamp to 0, and NaN or infinity also become 0 rather than a default loss.
    /// </summary>
    private float EffectiveOpenDbLoss => float.IsFinite(OpenDbLoss)
        ? MathF.Max(0.0f, OpenDbLoss)
        : 0.0f;

    private float EffectiveClosedDbLoss => float.IsFinite(ClosedDbLoss)
        ? MathF.Max(0.0f, ClosedDbLoss)
        : 0.0f;

    private (Vector3 FrontAnchor, Vector3 BackAnchor) ResolveAnchors()
    {
        if (UseCustomAnchorOffsets)
        {
            // The basis carries rotation and scale, so custom offsets stretch with the node's
            // scale.
            var basis = GlobalTransform.Basis;
            var origin = GlobalPosition;
            return (
                origin + basis * SanitizeOffset(FrontAnchorLocalOffset),
                origin + basis * SanitizeOffset(BackAnchorLocalOffset));
        }

        var transform = GlobalTransform;
        // Godot's forward is -Z; a zero-scale basis normalizes to zero, which falls back to
        // Vector3.Forward.
        var forward = -transform.Basis.Z.Normalized();
        if (forward.LengthSquared() <= 0.0001f)
        {
            forward = Vector3.Forward;
        }

        // Because forward is normalized, this path ignores node scale, unlike the custom-offset
        // path.
        var anchorOffset = EffectiveAnchorOffset;
        var portalPosition = GlobalPosition;
        return (
            portalPosition + (forward * anchorOffset),
            portalPosition - (forward * anchorOffset));
    }

    /// <summary>
    /// Local counterpart for the marker, which as a child already inherits the node transform;
    /// Vector3.Forward matches the -Z used in ResolveAnchors.
    /// </summary>
    private (Vector3 FrontAnchor, Vector3 BackAnchor) ResolveLocalAnchors()
    {
        if (UseCustomAnchorOffsets)
        {
            return (
                SanitizeOffset(FrontAnchorLocalOffset),
                SanitizeOffset(BackAnchorLocalOffset));
        }

        var anchorOffset = EffectiveAnchorOffset;
        return (
            Vector3.Forward * anchorOffset,
            Vector3.Back * anchorOffset);
    }

    /// <summary>
    /// When hidden, the existing child is kept and only made invisible, so showing it again reuses
    /// it.
    /// </summary>
    private void RefreshAuthoringVisual()
    {
        if (!ShouldShowAuthoringVisual())
        {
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
        // Old geometry is discarded and a single Lines surface is rebuilt, where each AddLine
        // contributes one vertex pair.
        _authoringVisualMesh.ClearSurfaces();
        _authoringVisualMesh.SurfaceBegin(Mesh.PrimitiveType.Lines);

        var (frontAnchor, backAnchor) = ResolveLocalAnchors();
        // Size has a floor of 0.05, and non-finite sizes fall back to 0.22.
        var markerSize = float.IsFinite(AuthoringVisualSize)
            ? MathF.Max(0.05f, AuthoringVisualSize)
            : 0.22f;

        // With size 0.22, anchor crosses reach 0.187 each way and posts rise 0.352; the center
        // cross sits at the node origin.
        AddLine(frontAnchor, backAnchor, CrossingVisualColor);
        AddCross(Vector3.Zero, markerSize, CenterVisualColor);
        AddCross(frontAnchor, markerSize * 0.85f, FrontAnchorVisualColor);
        AddCross(backAnchor, markerSize * 0.85f, BackAnchorVisualColor);
        AddPost(frontAnchor, markerSize * 1.6f, FrontAnchorVisualColor);
        AddPost(backAnchor, markerSize * 1.6f, BackAnchorVisualColor);

        // Circles lie in the node's local XZ plane around each anchor.
        if (ShowMaxLinkRange)
        {
            AddCircle(frontAnchor, EffectiveMaxLinkDistance, RangeVisualColor);
            AddCircle(backAnchor, EffectiveMaxLinkDistance, RangeVisualColor);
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

        // At runtime all three must hold: overlay on, the per-node flag set, and a debug build or
        // editor-feature run.
        return _debugOverlayVisible
            && ShowAuthoringVisualsInDebugGame
            && (OS.IsDebugBuild() || OS.HasFeature("editor"));
    }

    private void EnsureAuthoringVisual()
    {
        // IsInstanceValid catches a child that was freed behind this reference.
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
            // The child is added as a normal child so the named lookup above can find it later.
            AddChild(_authoringVisual, false, InternalMode.Disabled);
        }

        // A missing mesh or a mesh of another type is replaced with a fresh ImmediateMesh.
        _authoringVisualMesh = _authoringVisual.Mesh as ImmediateMesh;
        if (_authoringVisualMesh != null)
        {
            return;
        }

        _authoringVisualMesh = new ImmediateMesh();
        _authoringVisual.Mesh = _authoringVisualMesh;
    }

    private void AddCross(Vector3 center, float size, Color color)
    {
        AddLine(center + (Vector3.Left * size), center + (Vector3.Right * size), color);
        AddLine(center + (Vector3.Forward * size), center + (Vector3.Back * size), color);
        AddLine(center + (Vector3.Down * size), center + (Vector3.Up * size), color);
    }

    private void AddPost(Vector3 center, float height, Color color)
    {
        AddLine(center, center + (Vector3.Up * height), color);
    }

    private void AddCircle(Vector3 center, float radius, Color color)
    {
        if (!float.IsFinite(radius) || radius <= 0.0f)
        {
            return;
        }

        // 48 segments of 7.5 degrees each; the last step at i = 48 lands back on the starting
        // point and closes the loop.
        const int segmentCount = 48;
        var previous = center + new Vector3(radius, 0.0f, 0.0f);
        for (var i = 1; i <= segmentCount; i++)
        {
            var angle = (MathF.PI * 2.0f * i) / segmentCount;
            var next = center + new Vector3(MathF.Cos(angle) * radius, 0.0f, MathF.Sin(angle) * radius);
            AddLine(previous, next, color);
            previous = next;
        }
    }

    private void AddLine(Vector3 from, Vector3 to, Color color)
    {
        // Guards calls made before EnsureAuthoringVisual has supplied a mesh.
        if (_authoringVisualMesh == null)
        {
            return;
        }

        // The color is set before each vertex because it applies to the next vertex added.
        _authoringVisualMesh.SurfaceSetColor(color);
        _authoringVisualMesh.SurfaceAddVertex(from);
        _authoringVisualMesh.SurfaceSetColor(color);
        _authoringVisualMesh.SurfaceAddVertex(to);
    }

    private static Vector3 SanitizeOffset(Vector3 offset)
    {
        // A non-finite offset places that anchor at the node origin.
        return IsFinite(offset) ? offset : Vector3.Zero;
    }

    private static bool IsFinite(Vector3 value)
    {
        return float.IsFinite(value.X)
            && float.IsFinite(value.Y)
            && float.IsFinite(value.Z);
    }

    private static void AddCutoffWarning(List<string> warnings, string fieldName, int cutoffHz)
    {
        if (cutoffHz < 0 || cutoffHz > MaxFilterCutoffHz)
        {
            warnings.Add($"{fieldName} should be between 0 and {MaxFilterCutoffHz} Hz.");
        }
    }

    /// <summary>
    /// Example: -5 becomes 0 and 30000 becomes 23999.
    /// </summary>
    private static ushort ClampCutoff(int cutoffHz)
    {
        return (ushort)Mathf.Clamp(cutoffHz, 0, MaxFilterCutoffHz);
    }
}
