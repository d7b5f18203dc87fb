// Stand-in for the Godot engine's C# API: Node3D (local transform, global transform through Node3D
// parents), Marker3D, Camera3D and AudioListener3D.
namespace Godot;

public partial class Node3D : Node {
	private Transform3D _local = Transform3D.Identity;
	private Vector3 _euler;
	private Vector3 _scale = Vector3.One;
	private bool _partsValid = true;
	private bool _visible = true;
	private bool _topLevel;

	public Node3D() { }

	public event Action VisibilityChanged { add => AddHandler("visibility_changed", value); remove => RemoveHandler("visibility_changed", value); }

	/// <summary>The Node3D whose space this node's transform is in; null when top-level.</summary>
	private Node3D? SpaceParent => _topLevel ? null : GetParent() as Node3D;

	// Local transform and its parts (rotation and scale are kept as set, as the engine caches them)

	public Transform3D Transform {
		get => _local;
		set { _local = value; _partsValid = false; }
	}

	public Vector3 Position {
		get => _local.Origin;
		set => _local.Origin = value;
	}

	public Basis Basis {
		get => _local.Basis;
		set { _local.Basis = value; _partsValid = false; }
	}

	public Vector3 Rotation {
		get { EnsureParts(); return _euler; }
		set { EnsureParts(); _euler = value; _local.Basis = Compose(_euler, _scale); }
	}

	public Vector3 RotationDegrees {
		get { var r = Rotation; return new Vector3(Mathf.RadToDeg(r.X), Mathf.RadToDeg(r.Y), Mathf.RadToDeg(r.Z)); }
		set => Rotation = new Vector3(Mathf.DegToRad(value.X), Mathf.DegToRad(value.Y), Mathf.DegToRad(value.Z));
	}

	public Vector3 Scale {
		get { EnsureParts(); return _scale; }
		set { EnsureParts(); _scale = value; _local.Basis = Compose(_euler, _scale); }
	}

	public Quaternion Quaternion {
		get => RotationOf(_local.Basis).GetRotationQuaternion();
		set { EnsureParts(); _local.Basis = new Basis(value.Normalized()) * Basis.FromScale(_scale); _partsValid = false; }
	}

	private void EnsureParts() {
		if (_partsValid) return;
		_scale = ScaleOf(_local.Basis);
		_euler = RotationOf(_local.Basis).GetEuler();
		_partsValid = true;
	}

	private static Basis Compose(Vector3 euler, Vector3 scale) => Basis.FromEuler(euler) * Basis.FromScale(scale);

	internal static Vector3 ScaleOf(Basis b) {
		var s = new Vector3(b.X.Length(), b.Y.Length(), b.Z.Length());
		return b.Determinant() < 0 ? -s : s;
	}

	internal static Basis RotationOf(Basis b) {
		var m = b.Orthonormalized();
		return m.Determinant() < 0 ? new Basis(-m.X, -m.Y, -m.Z) : m;
	}

	// Global transform

	public bool TopLevel {
		get => _topLevel;
		set {
			if (_topLevel == value) return;
			var global = GlobalTransform;
			_topLevel = value;
			GlobalTransform = global;
		}
	}

	public Transform3D GlobalTransform {
		get => SpaceParent is { } p ? p.GlobalTransform * _local : _local;
		set => Transform = SpaceParent is { } p ? p.GlobalTransform.AffineInverse() * value : value;
	}

	public Vector3 GlobalPosition {
		get => SpaceParent is { } p ? p.GlobalTransform * _local.Origin : _local.Origin;
		set => Position = SpaceParent is { } p ? p.GlobalTransform.AffineInverse() * value : value;
	}

	public Basis GlobalBasis {
		get => GlobalTransform.Basis;
		set { var t = GlobalTransform; t.Basis = value; GlobalTransform = t; }
	}

	public Vector3 GlobalRotation {
		get => SpaceParent is null ? Rotation : RotationOf(GlobalTransform.Basis).GetEuler();
		set {
			if (SpaceParent is null) { Rotation = value; return; }
			var t = GlobalTransform;
			t.Basis = Compose(value, ScaleOf(t.Basis));
			GlobalTransform = t;
		}
	}

	public Vector3 GlobalRotationDegrees {
		get { var r = GlobalRotation; return new Vector3(Mathf.RadToDeg(r.X), Mathf.RadToDeg(r.Y), Mathf.RadToDeg(r.Z)); }
		set => GlobalRotation = new Vector3(Mathf.DegToRad(value.X), Mathf.DegToRad(value.Y), Mathf.DegToRad(value.Z));
	}

	public Node3D? GetParentNode3D() => GetParent() as Node3D;

	public Vector3 ToGlobal(Vector3 localPoint) => GlobalTransform * localPoint;
	public Vector3 ToLocal(Vector3 globalPoint) => GlobalTransform.AffineInverse() * globalPoint;

	/// <summary>
	/// The body is empty because GlobalTransform is recomputed from the parents on every read.
	/// Godot applies a pending transform update here.
	/// </summary>
	public void ForceUpdateTransform() { }

	// Moves

	public void Rotate(Vector3 axis, float angle) {
		var t = Transform;
		t.Basis = new Basis(axis, angle) * t.Basis;
		Transform = t;
	}

	public void RotateX(float angle) => Rotate(Vector3.Right, angle);
	public void RotateY(float angle) => Rotate(Vector3.Up, angle);
	public void RotateZ(float angle) => Rotate(Vector3.Back, angle);

	public void RotateObjectLocal(Vector3 axis, float angle) {
		var t = Transform;
		t.Basis = t.Basis * new Basis(axis, angle);
		Transform = t;
	}

	public void Translate(Vector3 offset) => Position += _local.Basis * offset;
	public void GlobalTranslate(Vector3 offset) => GlobalPosition += offset;

	public void LookAt(Vector3 target, Vector3? up = null, bool useModelFront = false) =>
		LookAtFromPosition(GlobalPosition, target, up, useModelFront);

	public void LookAtFromPosition(Vector3 position, Vector3 target, Vector3? up = null, bool useModelFront = false) {
		var scale = Scale;
		GlobalTransform = new Transform3D(Basis.LookingAt(target - position, up, useModelFront), position);
		Scale = scale;
	}

	// Visibility and world

	public bool Visible {
		get => _visible;
		set {
			if (_visible == value) return;
			_visible = value;
			EmitSignal("visibility_changed");
		}
	}

	public void Show() => Visible = true;
	public void Hide() => Visible = false;

	public bool IsVisibleInTree() {
		for (Node3D? n = this; n is not null; n = n.GetParent() as Node3D) if (!n._visible) return false;
		return true;
	}

	/// <summary>The 3D world of the viewport this node is in; null outside the tree.</summary>
	public World3D GetWorld3D() => IsInsideTree() ? GetViewport().FindWorld3D() : null!;

	/// <summary>Nodes of type T in the same viewport as this node (not inside nested viewports).</summary>
	internal IEnumerable<T> InSameViewport<T>() where T : Node {
		if (!IsInsideTree()) yield break;
		var stack = new Stack<Node>();
		stack.Push(GetViewport());
		while (stack.Count > 0) {
			foreach (var child in stack.Pop().GetChildren()) {
				if (child is Viewport) continue;
				if (child is T t) yield return t;
				stack.Push(child);
			}
		}
	}
}

public partial class Marker3D : Node3D {
	public float GizmoExtents { get; set; } = 0.25f;
}

/// <summary>A camera: one per viewport is current; rays and projections follow its global transform.</summary>
public partial class Camera3D : Node3D {
	public enum ProjectionType { Perspective, Orthogonal, Frustum }
	public enum KeepAspectEnum { Width, Height }

	private bool _current;

	public float Fov { get; set; } = 75f;
	public float Size { get; set; } = 1f;
	public float Near { get; set; } = 0.05f;
	public float Far { get; set; } = 4000f;
	public float HOffset { get; set; }
	public float VOffset { get; set; }
	public uint CullMask { get; set; } = 0xFFFFF;
	public ProjectionType Projection { get; set; }
	public KeepAspectEnum KeepAspect { get; set; } = KeepAspectEnum.Height;

	/// <summary>Making a camera current makes the other cameras of its viewport not current.</summary>
	public bool Current {
		get => _current;
		set {
			if (_current == value) return;
			_current = value;
			if (value) foreach (var other in InSameViewport<Camera3D>()) if (other != this) other._current = false;
		}
	}

	public void MakeCurrent() => Current = true;
	/// <summary>
	/// enableNext is ignored and no other camera becomes current, whereas Godot can hand the
	/// viewport over to another camera.
	/// </summary>
	public void ClearCurrent(bool enableNext = true) => Current = false;

	/// <summary>A camera entering the tree already current takes over its viewport.</summary>
	public override void _Notification(int what) {
		if (what == NotificationEnterTree && _current)
			foreach (var other in InSameViewport<Camera3D>()) if (other != this) other._current = false;
	}

	public Transform3D GetCameraTransform() => GlobalTransform;

	private Vector2 ViewSize() {
		var size = IsInsideTree() ? GetViewport().GetVisibleRect().Size : new Vector2(1152, 648);
		return new Vector2(MathF.Max(size.X, 1), MathF.Max(size.Y, 1));
	}

	/// <summary>Half extents of the view at distance 1 (perspective) or of the view box (orthogonal).</summary>
	private Vector2 HalfExtents(Vector2 size) {
		float aspect = size.X / size.Y;
		float half = Projection == ProjectionType.Orthogonal ? Size / 2f : MathF.Tan(Mathf.DegToRad(Fov) / 2f);
		return KeepAspect == KeepAspectEnum.Height ? new Vector2(half * aspect, half) : new Vector2(half, half / aspect);
	}

	private Vector2 ToNdc(Vector2 screen, Vector2 size) => new(screen.X / size.X * 2f - 1f, 1f - screen.Y / size.Y * 2f);

	/// <summary>
	/// HOffset and VOffset are never applied, and Frustum projection is handled as Perspective,
	/// while in Godot both change the rays and projections.
	/// </summary>
	public Vector3 ProjectRayOrigin(Vector2 screenPoint) {
		var t = GlobalTransform;
		if (Projection != ProjectionType.Orthogonal) return t.Origin;
		var size = ViewSize();
		var ndc = ToNdc(screenPoint, size);
		var h = HalfExtents(size);
		return t * new Vector3(ndc.X * h.X, ndc.Y * h.Y, -Near);
	}

	public Vector3 ProjectRayNormal(Vector2 screenPoint) {
		var basis = RotationOf(GlobalTransform.Basis);
		if (Projection == ProjectionType.Orthogonal) return (basis * Vector3.Forward).Normalized();
		var size = ViewSize();
		var ndc = ToNdc(screenPoint, size);
		var h = HalfExtents(size);
		return (basis * new Vector3(ndc.X * h.X, ndc.Y * h.Y, -1f)).Normalized();
	}

	public Vector3 ProjectPosition(Vector2 screenPoint, float zDepth) =>
		ProjectRayOrigin(screenPoint) + ProjectRayNormal(screenPoint) * (Projection == ProjectionType.Orthogonal ? zDepth :
			zDepth / MathF.Max(1e-6f, -(RotationOf(GlobalTransform.Basis).Transposed() * ProjectRayNormal(screenPoint)).Z));

	public Vector2 UnprojectPosition(Vector3 worldPoint) {
		var local = RotationOf(GlobalTransform.Basis).Transposed() * (worldPoint - GlobalTransform.Origin);
		var size = ViewSize();
		var h = HalfExtents(size);
		float depth = Projection == ProjectionType.Orthogonal ? 1f : MathF.Max(MathF.Abs(local.Z), 1e-6f);
		var ndc = new Vector2(local.X / depth / h.X, local.Y / depth / h.Y);
		return new Vector2((ndc.X + 1f) / 2f * size.X, (1f - ndc.Y) / 2f * size.Y);
	}

	public bool IsPositionBehind(Vector3 worldPoint) {
		var t = GlobalTransform;
		return (-t.Basis.Z.Normalized()).Dot(worldPoint - t.Origin) < Near;
	}

	public bool IsPositionInFrustum(Vector3 worldPoint) {
		if (IsPositionBehind(worldPoint)) return false;
		var screen = UnprojectPosition(worldPoint);
		var size = ViewSize();
		return screen.X >= 0 && screen.Y >= 0 && screen.X <= size.X && screen.Y <= size.Y;
	}
}

/// <summary>The point audio is heard from; one per viewport is current.</summary>
public partial class AudioListener3D : Node3D {
	private bool _current;

	public void MakeCurrent() {
		foreach (var other in InSameViewport<AudioListener3D>()) other._current = false;
		_current = true;
	}

	public void ClearCurrent() => _current = false;
	public bool IsCurrent() => _current;
	public Transform3D GetListenerTransform() => GlobalTransform;
}
