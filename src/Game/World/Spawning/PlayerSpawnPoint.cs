/*
 * Marks a player spawn location and facing. Outside the editor it only joins a shared node group
 * on entering the scene and leaves it on exit, carrying an exported Order value. Inside the editor
 * it instead draws an unshaded wireframe figure and a forward arrow into a child mesh. The figure
 * is cleared and redrawn on every editor frame and on property validation.
 */
using Godot;
using Godot.Collections;

namespace ButlersMansion.Game.World.Spawning;

[Tool]
[GlobalClass]
public partial class PlayerSpawnPoint : Node3D
{
    /// <summary>
    /// Membership is added only at runtime, so nodes open in the editor never join this group.
    /// </summary>
    public const string GroupName = "player_spawn_points";
    /// <summary>
    /// The child is first looked up under this name, so an existing one is reused rather than a
    /// second one added.
    /// </summary>
    private const string AuthoringVisualNodeName = "__SpawnAuthoringVisual";

    private static readonly Color BodyColor = new Color(0.35f, 0.95f, 0.45f, 1f);
    private static readonly Color ArrowColor = new Color(0.95f, 0.85f, 0.25f, 1f);

    private MeshInstance3D _authoringVisual;
    private ImmediateMesh _authoringVisualMesh;

    [Export]
    public int Order { get; set; }

    [ExportGroup("Authoring Visual")]
    [Export]
    public bool ShowAuthoringVisual { get; set; } = true;

    public override void _Ready()
    {
        if (!Engine.IsEditorHint())
        {
            AddToGroup(GroupName);
        }

        RefreshAuthoringVisual();
    }

    public override void _ExitTree()
    {
        if (!Engine.IsEditorHint() && IsInGroup(GroupName))
        {
            RemoveFromGroup(GroupName);
        }
    }

    /// <summary>
    /// Redrawing every editor frame means a toggled ShowAuthoringVisual takes effect without any
    /// other trigger.
    /// </summary>
    public override void _Process(double delta)
    {
        if (Engine.IsEditorHint())
        {
            RefreshAuthoringVisual();
        }
    }

    public override void _ValidateProperty(Dictionary property)
    {
        if (Engine.IsEditorHint())
        {
            RefreshAuthoringVisual();
        }
    }

    private void RefreshAuthoringVisual()
    {
        // The child is hidden rather than freed, so re-enabling the visual reuses the same node
        // and mesh.
        if (!ShowAuthoringVisual || !Engine.IsEditorHint())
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
        // Without clearing first, each redraw would append another surface to the previous ones.
        _authoringVisualMesh.ClearSurfaces();
        // In line mode each consecutive pair of vertices forms one segment, which is why AddLine
        // emits exactly two.
        _authoringVisualMesh.SurfaceBegin(Mesh.PrimitiveType.Lines);
        BuildSilhouette();
        BuildForwardArrow();
        _authoringVisualMesh.SurfaceEnd();
    }

    private void EnsureAuthoringVisual()
    {
        // The validity check catches a child that was freed while the field still held it.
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
            AddChild(_authoringVisual, false, Node.InternalMode.Disabled);
        }

        // A mesh that is not an ImmediateMesh is replaced, since all drawing goes through
        // ImmediateMesh calls.
        _authoringVisualMesh = _authoringVisual.Mesh as ImmediateMesh;
        if (_authoringVisualMesh != null)
        {
            return;
        }

        _authoringVisualMesh = new ImmediateMesh();
        _authoringVisual.Mesh = _authoringVisualMesh;
    }

    private void BuildSilhouette()
    {
        // Four vertical posts at ±0.3 on X and Z outline the body from 0.05 to 1.5 high, capped by
        // rings.
        AddLine(new Vector3(0.3f, 0.05f, 0f), new Vector3(0.3f, 1.5f, 0f), BodyColor);
        AddLine(new Vector3(-0.3f, 0.05f, 0f), new Vector3(-0.3f, 1.5f, 0f), BodyColor);
        AddLine(new Vector3(0f, 0.05f, 0.3f), new Vector3(0f, 1.5f, 0.3f), BodyColor);
        AddLine(new Vector3(0f, 0.05f, -0.3f), new Vector3(0f, 1.5f, -0.3f), BodyColor);

        AddXzCircle(new Vector3(0f, 1.5f, 0f), 0.3f, 16, BodyColor);
        AddXzCircle(new Vector3(0f, 0.05f, 0f), 0.3f, 16, BodyColor);
        // Two crossing circles of radius 0.15 at height 1.7 suggest the head.
        AddXzCircle(new Vector3(0f, 1.7f, 0f), 0.15f, 16, BodyColor);
        AddXyCircle(new Vector3(0f, 1.7f, 0f), 0.15f, 16, BodyColor);
        AddXzCircle(Vector3.Zero, 0.33f, 24, BodyColor);
    }

    private void BuildForwardArrow()
    {
        var origin = new Vector3(0f, 0.02f, 0f);
        // The arrow runs 0.6 along −Z just above the floor. Each barb reaches back 0.18 and
        // sideways 0.126.
        var tip = new Vector3(0f, 0.02f, -0.6f);
        AddLine(origin, tip, ArrowColor);
        AddLine(tip, tip + new Vector3(0.126f, 0f, 0.18f), ArrowColor);
        AddLine(tip, tip + new Vector3(-0.126f, 0f, 0.18f), ArrowColor);
    }

    private void AddXzCircle(Vector3 center, float radius, int segments, Color color)
    {
        if (!float.IsFinite(radius) || radius <= 0f) return;
        // Starting at angle 0 and ending at i == segments (angle Tau) closes the ring. With 16
        // segments, that is 16 lines at 22.5° steps.
        Vector3 prev = center + new Vector3(radius, 0f, 0f);
        for (int i = 1; i <= segments; i++)
        {
            float theta = Mathf.Tau * i / segments;
            var point = center + new Vector3(Mathf.Cos(theta) * radius, 0f, Mathf.Sin(theta) * radius);
            AddLine(prev, point, color);
            prev = point;
        }
    }

    private void AddXyCircle(Vector3 center, float radius, int segments, Color color)
    {
        if (!float.IsFinite(radius) || radius <= 0f) return;
        Vector3 prev = center + new Vector3(radius, 0f, 0f);
        for (int i = 1; i <= segments; i++)
        {
            float theta = Mathf.Tau * i / segments;
            var point = center + new Vector3(Mathf.Cos(theta) * radius, Mathf.Sin(theta) * radius, 0f);
            AddLine(prev, point, color);
            prev = point;
        }
    }

    private void AddLine(Vector3 from, Vector3 to, Color color)
    {
        if (_authoringVisualMesh == null) return;
        // The color is set before each vertex because it applies only to the next vertex added.
        _authoringVisualMesh.SurfaceSetColor(color);
        _authoringVisualMesh.SurfaceAddVertex(from);
        _authoringVisualMesh.SurfaceSetColor(color);
        _authoringVisualMesh.SurfaceAddVertex(to);
    }
}
