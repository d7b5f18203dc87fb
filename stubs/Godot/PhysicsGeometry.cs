// Stand-in for the Godot engine's C# API: the geometry behind the physics queries (shapes in world
// space, ray casts, overlap tests and swept moves).
namespace Godot;

/// <summary>
/// Builds collision shapes in world space from a Godot shape and transform, then answers the
/// geometric questions that physics queries need. WorldShape.From folds the transform's scale and a
/// margin into box, sphere, capsule or cylinder sizes: a sphere takes the largest axis scale, round
/// radii take the larger of the X and Z scales, and any other shape type gives null. A mirrored
/// rotation is turned into a proper one by negating its Z axis, and a non-finite one becomes the
/// identity. Ray casts and point tests work in the shape's local frame. Overlap picks the test by
/// kind: GJK whenever a cylinder is involved, segment-to-segment distance for two round shapes,
/// separating axes for two boxes, and a segment-to-box distance for a box with a round shape. Sweep
/// keeps the candidates whose bounding spheres can meet along the motion, returns (0, 0) if one
/// already overlaps unless told to ignore those, then steps along the motion and bisects the first
/// blocked step into safe and unsafe fractions.
/// </summary>
internal enum WorldShapeKind { Box, Sphere, Capsule, Cylinder }

/// <summary>A collision shape placed in the world: centre, orthonormal rotation and sizes with the
/// transform's scale applied. Box: Half = half extents. Sphere/capsule/cylinder: Half.X = radius,
/// Half.Y = half length of the axis segment (sphere 0, capsule without caps, cylinder full).</summary>
internal readonly struct WorldShape {
	public readonly WorldShapeKind Kind;
	public readonly Vector3 Center;
	public readonly Basis Rot;
	public readonly Basis RotT;
	public readonly Vector3 Half;

	private WorldShape(WorldShapeKind kind, Vector3 center, Basis rot, Vector3 half) {
		Kind = kind; Center = center; Rot = rot; RotT = rot.Transposed(); Half = half;
	}

	public float Radius => Half.X;
	public Vector3 Axis => Rot.Y;
	public Vector3 SegA => Center - Rot.Y * Half.Y;
	public Vector3 SegB => Center + Rot.Y * Half.Y;
	public bool IsRound => Kind is WorldShapeKind.Sphere or WorldShapeKind.Capsule;
	public float BoundingRadius => Kind == WorldShapeKind.Box ? Half.Length() : Half.X + Half.Y;

	public static WorldShape? From(Shape3D shape, Transform3D xf, float margin) {
		var b = xf.Basis;
		var scale = new Vector3(b.X.Length(), b.Y.Length(), b.Z.Length());
		var rot = b.Orthonormalized();
		if (rot.Determinant() < 0) rot = new Basis(rot.X, rot.Y, -rot.Z);
		if (!float.IsFinite(rot.X.X + rot.Y.Y + rot.Z.Z)) rot = Basis.Identity;
		float radial = MathF.Max(scale.X, scale.Z);
		switch (shape) {
			case BoxShape3D box:
				var half = box.Size.Abs() * scale / 2f + Vector3.One * margin;
				return new WorldShape(WorldShapeKind.Box, xf.Origin, rot, half);
			case SphereShape3D sphere:
				float r = MathF.Abs(sphere.Radius) * MathF.Max(radial, scale.Y) + margin;
				return new WorldShape(WorldShapeKind.Sphere, xf.Origin, rot, new Vector3(r, 0, r));
			case CapsuleShape3D capsule: {
				float cr = MathF.Abs(capsule.Radius) * radial;
				float hh = MathF.Max(0f, MathF.Abs(capsule.Height) * scale.Y / 2f - cr);
				return new WorldShape(WorldShapeKind.Capsule, xf.Origin, rot, new Vector3(cr + margin, hh, cr + margin));
			}
			case CylinderShape3D cylinder: {
				float cr = MathF.Abs(cylinder.Radius) * radial + margin;
				float hh = MathF.Abs(cylinder.Height) * scale.Y / 2f + margin;
				return new WorldShape(WorldShapeKind.Cylinder, xf.Origin, rot, new Vector3(cr, hh, cr));
			}
			default:
				return null;
		}
	}

	public WorldShape Moved(Vector3 offset) => new(Kind, Center + offset, Rot, Half);

	private Vector3 Local(Vector3 p) => RotT * (p - Center);

	// Points

	public bool Contains(Vector3 p) {
		var l = Local(p);
		switch (Kind) {
			case WorldShapeKind.Box:
				return MathF.Abs(l.X) <= Half.X && MathF.Abs(l.Y) <= Half.Y && MathF.Abs(l.Z) <= Half.Z;
			case WorldShapeKind.Cylinder:
				return MathF.Abs(l.Y) <= Half.Y && l.X * l.X + l.Z * l.Z <= Half.X * Half.X;
			default:
				float y = Math.Clamp(l.Y, -Half.Y, Half.Y);
				return new Vector3(l.X, l.Y - y, l.Z).LengthSquared() <= Half.X * Half.X;
		}
	}

	/// <summary>The direction that pushes point p out of (or away from) the shape: from the nearest
	/// surface point, or out through the nearest face when p is inside.</summary>
	public Vector3 OutwardNormal(Vector3 p) {
		var l = Local(p);
		Vector3 n;
		switch (Kind) {
			case WorldShapeKind.Box: {
				var clamped = new Vector3(Math.Clamp(l.X, -Half.X, Half.X), Math.Clamp(l.Y, -Half.Y, Half.Y), Math.Clamp(l.Z, -Half.Z, Half.Z));
				if (clamped != l) { n = l - clamped; break; }
				int axis = 0;
				for (int i = 1; i < 3; i++) if (Half[i] - MathF.Abs(l[i]) < Half[axis] - MathF.Abs(l[axis])) axis = i;
				n = Vector3.Zero;
				n[axis] = l[axis] < 0 ? -1 : 1;
				break;
			}
			case WorldShapeKind.Cylinder: {
				var radial = new Vector3(l.X, 0, l.Z);
				float rl = radial.Length();
				bool outsideCap = MathF.Abs(l.Y) > Half.Y, outsideSide = rl > Half.X;
				if (outsideCap && !outsideSide) n = new Vector3(0, MathF.Sign(l.Y), 0);
				else if (outsideSide && !outsideCap) n = radial;
				else if (outsideCap) n = l - (radial / rl * Half.X + new Vector3(0, MathF.Sign(l.Y) * Half.Y, 0));
				else n = Half.Y - MathF.Abs(l.Y) < Half.X - rl || rl < 1e-6f ? new Vector3(0, l.Y < 0 ? -1 : 1, 0) : radial;
				break;
			}
			default:
				n = l - new Vector3(0, Math.Clamp(l.Y, -Half.Y, Half.Y), 0);
				if (n.LengthSquared() < 1e-12f) n = Vector3.Right;
				break;
		}
		return (Rot * n).Normalized();
	}

	// Rays

	/// <summary>First entry of the segment from..to into the shape (from outside): t in [0, 1] and the outward normal.</summary>
	public bool Raycast(Vector3 from, Vector3 to, out float t, out Vector3 normal) {
		var o = Local(from);
		var d = RotT * (to - from);
		Vector3 n;
		bool hit = Kind switch {
			WorldShapeKind.Box => RayBox(o, d, Half, out t, out n),
			WorldShapeKind.Sphere => RaySphere(o, d, Vector3.Zero, Half.X, out t, out n),
			WorldShapeKind.Capsule => RayCapsule(o, d, Half.X, Half.Y, out t, out n),
			_ => RayCylinder(o, d, Half.X, Half.Y, out t, out n),
		};
		normal = hit ? (Rot * n).Normalized() : Vector3.Zero;
		return hit;
	}

	private static bool RayBox(Vector3 o, Vector3 d, Vector3 h, out float t, out Vector3 n) {
		float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity;
		n = Vector3.Zero;
		for (int i = 0; i < 3; i++) {
			if (MathF.Abs(d[i]) < 1e-12f) {
				if (MathF.Abs(o[i]) > h[i]) { t = 0; return false; }
				continue;
			}
			float ta = (-h[i] - o[i]) / d[i], tb = (h[i] - o[i]) / d[i];
			if (ta > tb) (ta, tb) = (tb, ta);
			if (ta > t0) {
				t0 = ta;
				n = Vector3.Zero;
				n[i] = d[i] > 0 ? -1 : 1;
			}
			t1 = MathF.Min(t1, tb);
		}
		t = MathF.Max(t0, 0f);
		return t0 <= t1 && t1 >= 0 && t0 <= 1 && n != Vector3.Zero;
	}

	private static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t, out Vector3 n) {
		var m = o - c;
		float a = d.Dot(d), b = 2 * m.Dot(d), cc = m.Dot(m) - r * r;
		float disc = b * b - 4 * a * cc;
		t = 0; n = Vector3.Zero;
		if (a < 1e-12f || disc < 0) return false;
		t = (-b - MathF.Sqrt(disc)) / (2 * a);
		if (t < 0 || t > 1) return false;
		n = m + d * t;
		return true;
	}

	private static bool RayCapsule(Vector3 o, Vector3 d, float r, float hh, out float t, out Vector3 n) {
		t = float.PositiveInfinity; n = Vector3.Zero;
		float a = d.X * d.X + d.Z * d.Z;
		if (a > 1e-12f) {
			float b = 2 * (o.X * d.X + o.Z * d.Z), c = o.X * o.X + o.Z * o.Z - r * r;
			float disc = b * b - 4 * a * c;
			if (disc >= 0) {
				float ts = (-b - MathF.Sqrt(disc)) / (2 * a);
				var p = o + d * ts;
				if (ts >= 0 && ts <= 1 && MathF.Abs(p.Y) <= hh) { t = ts; n = new Vector3(p.X, 0, p.Z); }
			}
		}
		foreach (float cy in new[] { -hh, hh }) {
			var c = new Vector3(0, cy, 0);
			if (RaySphere(o, d, c, r, out float tc, out var nc) && tc < t) { t = tc; n = nc; }
		}
		return !float.IsPositiveInfinity(t);
	}

	private static bool RayCylinder(Vector3 o, Vector3 d, float r, float hh, out float t, out Vector3 n) {
		t = float.PositiveInfinity; n = Vector3.Zero;
		float a = d.X * d.X + d.Z * d.Z;
		if (a > 1e-12f) {
			float b = 2 * (o.X * d.X + o.Z * d.Z), c = o.X * o.X + o.Z * o.Z - r * r;
			float disc = b * b - 4 * a * c;
			if (disc >= 0) {
				float ts = (-b - MathF.Sqrt(disc)) / (2 * a);
				var p = o + d * ts;
				if (ts >= 0 && ts <= 1 && MathF.Abs(p.Y) <= hh) { t = ts; n = new Vector3(p.X, 0, p.Z); }
			}
		}
		if (MathF.Abs(d.Y) > 1e-12f) {
			foreach (float side in new[] { -1f, 1f }) {
				if (side * d.Y >= 0) continue;
				float tc = (side * hh - o.Y) / d.Y;
				var p = o + d * tc;
				if (tc >= 0 && tc <= 1 && tc < t && p.X * p.X + p.Z * p.Z <= r * r) { t = tc; n = new Vector3(0, side, 0); }
			}
		}
		return !float.IsPositiveInfinity(t);
	}

	// Overlaps

	public static bool Overlap(WorldShape a, WorldShape b) {
		if (a.Kind == WorldShapeKind.Cylinder || b.Kind == WorldShapeKind.Cylinder) return Gjk(a, b);
		if (a.IsRound && b.IsRound) {
			float rr = a.Radius + b.Radius;
			return SegmentSegmentDistanceSquared(a.SegA, a.SegB, b.SegA, b.SegB) <= rr * rr;
		}
		if (a.Kind == WorldShapeKind.Box && b.Kind == WorldShapeKind.Box) return BoxBox(a, b);
		var box = a.Kind == WorldShapeKind.Box ? a : b;
		var round = a.Kind == WorldShapeKind.Box ? b : a;
		return SegmentBoxDistance(box.Local(round.SegA), box.Local(round.SegB), box.Half) <= round.Radius;
	}

	/// <summary>Squared distance between segments p1q1 and p2q2.</summary>
	internal static float SegmentSegmentDistanceSquared(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2) {
		var d1 = q1 - p1; var d2 = q2 - p2; var r = p1 - p2;
		float a = d1.Dot(d1), e = d2.Dot(d2), f = d2.Dot(r);
		float s, t;
		const float eps = 1e-12f;
		if (a <= eps && e <= eps) return r.Dot(r);
		if (a <= eps) { s = 0; t = Math.Clamp(f / e, 0, 1); }
		else {
			float c = d1.Dot(r);
			if (e <= eps) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
			else {
				float b = d1.Dot(d2), denom = a * e - b * b;
				s = denom > eps ? Math.Clamp((b * f - c * e) / denom, 0, 1) : 0;
				t = (b * s + f) / e;
				if (t < 0) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
				else if (t > 1) { t = 1; s = Math.Clamp((b - c) / a, 0, 1); }
			}
		}
		var diff = (p1 + d1 * s) - (p2 + d2 * t);
		return diff.Dot(diff);
	}

	private static float PointBoxDistance(Vector3 p, Vector3 h) {
		var q = new Vector3(MathF.Max(MathF.Abs(p.X) - h.X, 0), MathF.Max(MathF.Abs(p.Y) - h.Y, 0), MathF.Max(MathF.Abs(p.Z) - h.Z, 0));
		return q.Length();
	}

	/// <summary>Distance from segment p..q to the box [-h, h] (box-local points); the distance along the
	/// segment is convex, so a golden-section search finds its minimum.</summary>
	internal static float SegmentBoxDistance(Vector3 p, Vector3 q, Vector3 h) {
		float lo = 0, hi = 1;
		const float g = 0.618034f;
		float x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo);
		float f1 = PointBoxDistance(p.Lerp(q, x1), h), f2 = PointBoxDistance(p.Lerp(q, x2), h);
		for (int i = 0; i < 60 && hi - lo > 1e-7f; i++) {
			if (f1 <= f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = PointBoxDistance(p.Lerp(q, x1), h); }
			else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = PointBoxDistance(p.Lerp(q, x2), h); }
		}
		return MathF.Min(MathF.Min(f1, f2), MathF.Min(PointBoxDistance(p, h), PointBoxDistance(q, h)));
	}

	/// <summary>Separating-axis test of two oriented boxes (touching counts as overlap).</summary>
	private static bool BoxBox(WorldShape a, WorldShape b) {
		Vector3[] A = { a.Rot.X, a.Rot.Y, a.Rot.Z }, B = { b.Rot.X, b.Rot.Y, b.Rot.Z };
		var R = new float[3, 3];
		var AbsR = new float[3, 3];
		for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) { R[i, j] = A[i].Dot(B[j]); AbsR[i, j] = MathF.Abs(R[i, j]) + 1e-6f; }
		var d = b.Center - a.Center;
		var t = new Vector3(d.Dot(A[0]), d.Dot(A[1]), d.Dot(A[2]));
		Vector3 ha = a.Half, hb = b.Half;
		for (int i = 0; i < 3; i++) {
			float ra = ha[i], rb = hb[0] * AbsR[i, 0] + hb[1] * AbsR[i, 1] + hb[2] * AbsR[i, 2];
			if (MathF.Abs(t[i]) > ra + rb) return false;
		}
		for (int j = 0; j < 3; j++) {
			float ra = ha[0] * AbsR[0, j] + ha[1] * AbsR[1, j] + ha[2] * AbsR[2, j], rb = hb[j];
			if (MathF.Abs(t[0] * R[0, j] + t[1] * R[1, j] + t[2] * R[2, j]) > ra + rb) return false;
		}
		for (int i = 0; i < 3; i++) {
			int i1 = (i + 1) % 3, i2 = (i + 2) % 3;
			for (int j = 0; j < 3; j++) {
				int j1 = (j + 1) % 3, j2 = (j + 2) % 3;
				float ra = ha[i1] * AbsR[i2, j] + ha[i2] * AbsR[i1, j];
				float rb = hb[j1] * AbsR[i, j2] + hb[j2] * AbsR[i, j1];
				if (MathF.Abs(t[i2] * R[i1, j] - t[i1] * R[i2, j]) > ra + rb) return false;
			}
		}
		return true;
	}

	/// <summary>The shape's farthest point in direction dir.</summary>
	internal Vector3 Support(Vector3 dir) {
		switch (Kind) {
			case WorldShapeKind.Box:
				return Center + Rot.X * (MathF.Sign(dir.Dot(Rot.X)) * Half.X) + Rot.Y * (MathF.Sign(dir.Dot(Rot.Y)) * Half.Y)
					+ Rot.Z * (MathF.Sign(dir.Dot(Rot.Z)) * Half.Z);
			case WorldShapeKind.Cylinder: {
				float along = dir.Dot(Axis);
				var radial = dir - Axis * along;
				var rim = radial.LengthSquared() > 1e-12f ? radial.Normalized() * Half.X : Vector3.Zero;
				return Center + Axis * (MathF.Sign(along) * Half.Y) + rim;
			}
			default: {
				var end = dir.Dot(Axis) >= 0 ? SegB : SegA;
				return dir.LengthSquared() > 1e-12f ? end + dir.Normalized() * Half.X : end;
			}
		}
	}

	/// <summary>GJK intersection test of two convex shapes (Minkowski difference contains the origin).</summary>
	internal static bool Gjk(WorldShape s1, WorldShape s2) {
		Vector3 S(Vector3 d) => s2.Support(d) - s1.Support(-d);
		// Off the centre line, so the first points and the origin are not collinear (a degenerate start).
		var dir = s1.Center - s2.Center + new Vector3(0.0137f, 0.0231f, -0.0173f) * (1f + (s1.Center - s2.Center).Length());
		Vector3 a, b, c = S(dir), d = default;
		dir = -c;
		if (dir.LengthSquared() < 1e-12f) return true;
		b = S(dir);
		if (b.Dot(dir) < 0) return false;
		dir = (c - b).Cross(-b).Cross(c - b);
		if (dir.LengthSquared() < 1e-12f) {
			dir = (c - b).Cross(Vector3.Right);
			if (dir.LengthSquared() < 1e-12f) dir = (c - b).Cross(Vector3.Forward);
		}
		int dim = 2;
		for (int iter = 0; iter < 128; iter++) {
			a = S(dir);
			if (a.Dot(dir) < 0) return false;
			dim++;
			if (dim == 3) {
				var n = (b - a).Cross(c - a);
				var ao = -a;
				dim = 2;
				if ((b - a).Cross(n).Dot(ao) > 0) { c = a; dir = (b - a).Cross(ao).Cross(b - a); }
				else if (n.Cross(c - a).Dot(ao) > 0) { b = a; dir = (c - a).Cross(ao).Cross(c - a); }
				else {
					dim = 3;
					if (n.Dot(ao) > 0) { d = c; c = b; b = a; dir = n; }
					else if (n.Dot(ao) < 0) { d = b; b = a; dir = -n; }
					else return true;
				}
				if (dir.LengthSquared() < 1e-14f) return true;
			} else {
				var abc = (b - a).Cross(c - a);
				var acd = (c - a).Cross(d - a);
				var adb = (d - a).Cross(b - a);
				var ao = -a;
				dim = 3;
				if (abc.Dot(ao) > 0) { d = c; c = b; b = a; dir = abc; }
				else if (acd.Dot(ao) > 0) { b = a; dir = acd; }
				else if (adb.Dot(ao) > 0) { c = d; d = b; b = a; dir = adb; }
				else return true;
			}
		}
		return false;
	}

	// Swept moves

	/// <summary>How far (as fractions of motion) the shape can move before touching any of others:
	/// (safe, unsafe). Steps no longer than a third of the shape's size, then bisects the first blocked step.
	/// With ignoreStartOverlaps, shapes it already overlaps do not block (so it can move out of them).</summary>
	public static (float Safe, float Unsafe) Sweep(WorldShape shape, Vector3 motion, IReadOnlyList<WorldShape> others, bool ignoreStartOverlaps = false) {
		var blockers = new List<WorldShape>();
		float reach = motion.Length() + shape.BoundingRadius;
		foreach (var other in others) {
			if (other.Center.DistanceTo(shape.Center) > reach + other.BoundingRadius + 1e-3f) continue;
			if (Overlap(shape, other)) {
				if (ignoreStartOverlaps) continue;
				return (0f, 0f);
			}
			blockers.Add(other);
		}
		if (blockers.Count == 0 || motion.LengthSquared() < 1e-14f) return (1f, 1f);
		bool Blocked(float f) { var moved = shape.Moved(motion * f); return blockers.Any(o => Overlap(moved, o)); }
		float size = MathF.Max(1e-3f, MathF.Min(shape.Kind == WorldShapeKind.Box ? MathF.Min(shape.Half.X, MathF.Min(shape.Half.Y, shape.Half.Z)) : shape.Half.X, shape.BoundingRadius));
		int steps = Math.Clamp((int)MathF.Ceiling(motion.Length() / (size * 0.66f)), 1, 256);
		float previous = 0f;
		for (int i = 1; i <= steps; i++) {
			float f = (float)i / steps;
			if (!Blocked(f)) { previous = f; continue; }
			float lo = previous, hi = f;
			for (int k = 0; k < 16; k++) {
				float mid = (lo + hi) / 2f;
				if (Blocked(mid)) hi = mid; else lo = mid;
			}
			return (lo, hi);
		}
		return (1f, 1f);
	}
}
