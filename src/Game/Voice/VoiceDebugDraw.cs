using ButlersMansion.Game.Pawn;
using Godot;

namespace ButlersMansion.Game.Voice;

/// <summary>
/// Draws a line from the local room-player pawn to every other pawn each frame, colored green
/// when the ray is clear and red when it is fully blocked. F3 toggles visibility by default.
/// Pawns live as <see cref="PlayerPawn"/> nodes under the <c>PawnRoot</c> node;
/// a pawn's position is its <c>GlobalPosition</c>.
/// </summary>
public partial class VoiceDebugDraw : Node3D
{
    MeshInstance3D _meshInstance;

    ImmediateMesh _mesh;

    bool _enabled;

    /// <summary>Which key toggles the debug draw. F3 by default.</summary>
    [Export]
    public Key ToggleKey { get; set; } = Key.F3;

    /// <summary>
    /// Line color for a clear path (green by default) and for a fully blocked path (red by default).
    /// </summary>
    [Export]
    public Color ClearColor { get; set; } = new(0f, 1f, 0f, 1f);

    [Export]
    public Color BlockedColor { get; set; } = new(1f, 0f, 0f, 1f);

    /// <summary>Node holding all pawns as children.</summary>
    public Node3D PawnRoot { get; set; }

    /// <summary>
    /// Max dB to treat as "fully blocked" for the red->green interpolation.
    /// </summary>
    [Export]
    public float FullyBlockedDb { get; set; } = 24f;

    /// <summary>
    /// Peer ID of the local player pawn. -1 disables rendering (no pawn found for that peer).
    /// </summary>
    public int LocalPeerId { get; set; } = -1;

    public override void _Ready()
    {
        _mesh = new ImmediateMesh();
        // Lines skip depth testing so they stay visible through the walls they measure.
        _meshInstance = new MeshInstance3D
        {
            Mesh = _mesh,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            // Unshaded so the color shines through without scene lighting.
            MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                VertexColorUseAsAlbedo = true,
                NoDepthTest = true,
            },
        };
        AddChild(_meshInstance);
        _meshInstance.Visible = false;
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Releases and held-key repeats are ignored, so holding the key toggles only once.
        if (@event is not InputEventKey k || !k.Pressed || k.Echo)
        {
            return;
        }

        // Compares the physical key position, so the toggle stays on the same key across keyboard
        // layouts.
        if (k.PhysicalKeycode != ToggleKey)
        {
            return;
        }

        _enabled = !_enabled;
        _meshInstance.Visible = _enabled;
        if (!_enabled)
        {
            _mesh.ClearSurfaces();
        }
    }

    public override void _Process(double delta)
    {
        if (!_enabled)
        {
            return;
        }

        Render();
    }

    void Render()
    {
        // Cleared first so every early return below leaves an empty mesh instead of last frame's
        // lines.
        _mesh.ClearSurfaces();

        // Find the local pawn (the room-resident whose OwnerPeerId matches the local peer ID).
        var localId = LocalPeerId;
        if (localId < 0)
        {
            return;
        }

        PlayerPawn localPawn = null;
        // PawnRoot must be assigned before the overlay is enabled; a null root throws here.
        foreach (var child in PawnRoot.GetChildren())
        {
            if (child is PlayerPawn p && p.OwnerPeerId == localId)
            {
                localPawn = p;
                // If several pawns share the owner ID, the first child wins.
                break;
            }
        }

        if (localPawn == null)
        {
            return;
        }

        var space = GetWorld3D()?.DirectSpaceState;
        if (space == null)
        {
            return;
        }

        // Opened only after all early returns, so every SurfaceBegin reaches its SurfaceEnd.
        _mesh.SurfaceBegin(Mesh.PrimitiveType.Lines, null);

        var listenerGlobal = localPawn.GlobalPosition;

        foreach (var child in PawnRoot.GetChildren())
        {
            if (child is not PlayerPawn pawn)
            {
                continue;
            }

            if (pawn == localPawn)
            {
                continue;
            }

            var sourceGlobal = pawn.GlobalPosition;
            var result = VoiceObstructionQuery.Sample(space, listenerGlobal, sourceGlobal);

            // Lerp between green (0 blocking) and red (FullyBlockedDb dB of blocking).
            var blockFraction = FullyBlockedDb > 0f
                ? Mathf.Clamp(result.DbAttenuation / FullyBlockedDb, 0f, 1f)
                : 0f;
            // E.g. 12 dB with FullyBlockedDb 24 gives 0.5, halfway; 30 dB clamps to BlockedColor.
            // A FullyBlockedDb of zero or less keeps every line at ClearColor.
            var tint = ClearColor.Lerp(BlockedColor, blockFraction);

            // Two verts per line: from listener to source.
            _mesh.SurfaceSetColor(tint);
            // The color applies to the next vertex added, so it is set before each one.
            _mesh.SurfaceAddVertex(listenerGlobal);
            _mesh.SurfaceSetColor(tint);
            _mesh.SurfaceAddVertex(sourceGlobal);
        }

        _mesh.SurfaceEnd();
    }
}
