// Stand-in for the Godot engine's C# API: collision objects and bodies, collision shapes, the 3D
// world and its direct space state with real ray, shape and motion queries.
using Godot.Collections;

namespace Godot;

/// <summary>A node with collision shapes (its CollisionShape3D children) on collision layers.</summary>
public partial class CollisionObject3D : Node3D {
	private static readonly List<WeakReference<CollisionObject3D>> Registry = new();
	private static int _registrationsSincePrune;

	public CollisionObject3D() {
		lock (Registry) {
			if (++_registrationsSincePrune >= 256) {
				Registry.RemoveAll(w => !w.TryGetTarget(out var o) || o.IsFreed);
				_registrationsSincePrune = 0;
			}
			Registry.Add(new WeakReference<CollisionObject3D>(this));
		}
	}

	public uint CollisionLayer { get; set; } = 1;
	public uint CollisionMask { get; set; } = 1;
	public float CollisionPriority { get; set; } = 1f;
	public bool InputRayPickable { get; set; } = true;

	public Rid GetRid() => new(GetInstanceId());

	public void SetCollisionLayerValue(int layerNumber, bool value) => CollisionLayer = WithBit(CollisionLayer, layerNumber, value);
	public bool GetCollisionLayerValue(int layerNumber) => (CollisionLayer & Bit(layerNumber)) != 0;
	public void SetCollisionMaskValue(int layerNumber, bool value) => CollisionMask = WithBit(CollisionMask, layerNumber, value);
	public bool GetCollisionMaskValue(int layerNumber) => (CollisionMask & Bit(layerNumber)) != 0;

	private static uint Bit(int layerNumber) {
		if (layerNumber < 1 || layerNumber > 32) throw new ArgumentOutOfRangeException(nameof(layerNumber), "Collision layer numbers run from 1 to 32.");
		return 1u << (layerNumber - 1);
	}

	private static uint WithBit(uint bits, int layerNumber, bool value) => value ? bits | Bit(layerNumber) : bits & ~Bit(layerNumber);

	/// <summary>Live collision objects inside a tree whose world is the given one and that are not disabled.</summary>
	internal static List<CollisionObject3D> InWorld(World3D world) {
		var result = new List<CollisionObject3D>();
		lock (Registry) {
			foreach (var weak in Registry) {
				if (!weak.TryGetTarget(out var obj) || obj.IsFreed || !obj.IsInsideTree() || obj.IsDisabledByProcessMode()) continue;
				if (ReferenceEquals(obj.GetWorld3D(), world)) result.Add(obj);
			}
		}
		return result;
	}

	/// <summary>A node whose process mode resolves to Disabled leaves the physics space.</summary>
	private bool IsDisabledByProcessMode() {
		Node? n = this;
		while (n is not null && n.ProcessMode == ProcessModeEnum.Inherit) n = n.GetParent();
		return n?.ProcessMode == ProcessModeEnum.Disabled;
	}

	/// <summary>The object's shapes in world space with their shape index (disabled shapes keep their index but are left out).</summary>
	internal IEnumerable<(int Index, WorldShape Shape)> WorldShapes() {
		int index = 0;
		foreach (var child in GetChildren()) {
			if (child is not CollisionShape3D cs || cs.Shape is null) continue;
			int i = index++;
			if (cs.Disabled) continue;
			if (WorldShape.From(cs.Shape, cs.GlobalTransform, 0f) is { } ws) yield return (i, ws);
		}
	}
}

public partial class PhysicsBody3D : CollisionObject3D { }

public partial class StaticBody3D : PhysicsBody3D {
	public StaticBody3D() { }
	public Vector3 ConstantLinearVelocity { get; set; }
	public Vector3 ConstantAngularVelocity { get; set; }
}

public partial class AnimatableBody3D : StaticBody3D {
	public bool SyncToPhysics { get; set; } = true;
}

/// <summary>A region that detects bodies and areas; queries see it only with CollideWithAreas.</summary>
public partial class Area3D : CollisionObject3D {
	public bool Monitoring { get; set; } = true;
	public bool Monitorable { get; set; } = true;
	public int Priority { get; set; }
}

/// <summary>A body moved by code: MoveAndSlide moves it by Velocity over one physics tick. It stands on
/// a floor whenever it is not moving up, and that floor stops downward motion.</summary>
public partial class CharacterBody3D : PhysicsBody3D {
	public enum MotionModeEnum { Grounded, Floating }

	private Vector3 _lastMotion;
	private Vector3 _positionDelta;

	public Vector3 Velocity { get; set; }
	public Vector3 UpDirection { get; set; } = Vector3.Up;
	public MotionModeEnum MotionMode { get; set; }
	public float FloorMaxAngle { get; set; } = 0.785398f;
	public float FloorSnapLength { get; set; } = 0.1f;
	public bool FloorStopOnSlope { get; set; } = true;
	public float SafeMargin { get; set; } = 0.001f;
	public int MaxSlides { get; set; } = 6;

	/// <summary>Length of one physics tick.</summary>
	internal static double PhysicsDelta => 1.0 / Math.Max(1, Engine.PhysicsTicksPerSecond);

	public bool MoveAndSlide() {
		var velocity = Velocity;
		if (IsOnFloor()) {
			float upward = velocity.Dot(UpDirection);
			if (upward < 0) velocity -= UpDirection * upward;
			Velocity = velocity;
		}
		var motion = velocity * (float)PhysicsDelta;
		var before = GlobalPosition;
		GlobalPosition = before + motion;
		_lastMotion = motion;
		_positionDelta = GlobalPosition - before;
		return false;
	}

	public bool IsOnFloor() => MotionMode == MotionModeEnum.Grounded && Velocity.Dot(UpDirection) <= 0;
	public bool IsOnFloorOnly() => IsOnFloor();
	public bool IsOnWall() => false;
	public bool IsOnWallOnly() => false;
	public bool IsOnCeiling() => false;
	public bool IsOnCeilingOnly() => false;
	public Vector3 GetFloorNormal() => UpDirection;
	public Vector3 GetWallNormal() => Vector3.Zero;
	public float GetFloorAngle(Vector3? upDirection = null) => 0f;
	public Vector3 GetRealVelocity() => Velocity;
	public Vector3 GetLastMotion() => _lastMotion;
	public Vector3 GetPositionDelta() => _positionDelta;
	public int GetSlideCollisionCount() => 0;
}

/// <summary>A simulated body. While neither frozen nor sleeping it falls under gravity, is damped, and
/// moves by its velocity until its shapes meet another body's (no bounce; friction on floors). With no
/// shape below it at all, it stands on a floor at its own height whenever it is not rising.</summary>
public partial class RigidBody3D : PhysicsBody3D, IInternalProcess {
	public enum FreezeModeEnum { Static, Kinematic }

	public float Mass { get; set; } = 1f;
	public float GravityScale { get; set; } = 1f;
	public float LinearDamp { get; set; }
	public float AngularDamp { get; set; }
	public Vector3 LinearVelocity { get; set; }
	public Vector3 AngularVelocity { get; set; }
	public bool Freeze { get; set; }
	public FreezeModeEnum FreezeMode { get; set; }
	public bool Sleeping { get; set; }
	public bool CanSleep { get; set; } = true;
	public bool LockRotation { get; set; }
	public bool ContactMonitor { get; set; }
	public int MaxContactsReported { get; set; }
	public Vector3 CenterOfMass { get; set; }

	public void ApplyCentralImpulse(Vector3 impulse) {
		LinearVelocity += impulse / MathF.Max(Mass, 1e-6f);
		Sleeping = false;
	}

	public void ApplyImpulse(Vector3 impulse, Vector3 position = default) {
		ApplyCentralImpulse(impulse);
		AngularVelocity += position.Cross(impulse) / MathF.Max(Mass, 1e-6f);
	}

	public void ApplyTorqueImpulse(Vector3 impulse) {
		AngularVelocity += impulse / MathF.Max(Mass, 1e-6f);
		Sleeping = false;
	}

	void IInternalProcess.InternalProcess(double delta) {
		if (Freeze || Sleeping || delta <= 0) return;
		PhysicsDefaults.Integrate(this, (float)delta);
	}
}

/// <summary>A bone body of a ragdoll; the bone it follows is named by bone_name.</summary>
public partial class PhysicalBone3D : PhysicsBody3D {
	public enum JointTypeEnum { None, Pin, Cone, Hinge, Slider, SixDof }
	public enum DampMode { Combine, Replace }

	public PhysicalBone3D() { }

	internal string BoneName { get; set; } = string.Empty;

	public JointTypeEnum JointType { get; set; }
	public Transform3D JointOffset { get; set; } = Transform3D.Identity;
	public Vector3 JointRotation { get; set; }
	public Transform3D BodyOffset { get; set; } = Transform3D.Identity;
	public float Mass { get; set; } = 1f;
	public float Friction { get; set; } = 1f;
	public float Bounce { get; set; }
	public float GravityScale { get; set; } = 1f;
	public DampMode LinearDampMode { get; set; }
	public float LinearDamp { get; set; }
	public DampMode AngularDampMode { get; set; }
	public float AngularDamp { get; set; }
	public Vector3 LinearVelocity { get; set; }
	public Vector3 AngularVelocity { get; set; }
	public bool CanSleep { get; set; } = true;

	/// <summary>Index in the skeleton (the parent simulator's parent, or the parent) of the bone named by bone_name; -1 if none.</summary>
	public int GetBoneId() {
		if (BoneName.Length == 0) return -1;
		var skeleton = GetParent() as Skeleton3D ?? GetParent()?.GetParent() as Skeleton3D;
		return skeleton?.FindBone(BoneName) ?? -1;
	}

	public bool IsSimulatingPhysics() => GetParent() is PhysicalBoneSimulator3D sim && sim.IsSimulatingPhysics();

	public void ApplyCentralImpulse(Vector3 impulse) => LinearVelocity += impulse / MathF.Max(Mass, 1e-6f);
	public void ApplyImpulse(Vector3 impulse, Vector3 position = default) {
		ApplyCentralImpulse(impulse);
		AngularVelocity += position.Cross(impulse) / MathF.Max(Mass, 1e-6f);
	}
}

/// <summary>Gives its shape to the parent collision object.</summary>
public partial class CollisionShape3D : Node3D {
	public CollisionShape3D() { }
	public Shape3D? Shape { get; set; }
	public bool Disabled { get; set; }
	public Color DebugColor { get; set; } = new(0, 0.6f, 0.7f, 0.42f);
}

// Shapes

public partial class Shape3D : Resource {
	public float Margin { get; set; } = 0.04f;
	public float CustomSolverBias { get; set; }
}

public partial class BoxShape3D : Shape3D {
	public BoxShape3D() { }
	public Vector3 Size { get; set; } = new(1, 1, 1);
}

public partial class SphereShape3D : Shape3D {
	public SphereShape3D() { }
	public float Radius { get; set; } = 0.5f;
}

/// <summary>A capsule along local Y; Height is the full height, caps included.</summary>
public partial class CapsuleShape3D : Shape3D {
	public CapsuleShape3D() { }
	public float Radius { get; set; } = 0.5f;
	public float Height { get; set; } = 2f;
}

/// <summary>A cylinder along local Y.</summary>
public partial class CylinderShape3D : Shape3D {
	public CylinderShape3D() { }
	public float Radius { get; set; } = 0.5f;
	public float Height { get; set; } = 2f;
}

// World and queries

/// <summary>A 3D world: its physics space and the space's query state.</summary>
public partial class World3D : Resource {
	private PhysicsDirectSpaceState3D? _state;
	private readonly Rid _space = new(System.Threading.Interlocked.Increment(ref _nextSpaceId) | 1UL << 62);
	private static ulong _nextSpaceId;

	public World3D() { }

	public Rid Space => _space;
	public PhysicsDirectSpaceState3D DirectSpaceState => _state ??= new PhysicsDirectSpaceState3D(this);
}

public partial class PhysicsRayQueryParameters3D : RefCounted {
	public PhysicsRayQueryParameters3D() { }

	public Vector3 From { get; set; }
	public Vector3 To { get; set; }
	public uint CollisionMask { get; set; } = uint.MaxValue;
	/// <summary>The list itself is kept, so colliders added to it later are excluded too.</summary>
	public Array<Rid> Exclude { get; set; } = new();
	public bool CollideWithBodies { get; set; } = true;
	public bool CollideWithAreas { get; set; }
	public bool HitFromInside { get; set; }
	public bool HitBackFaces { get; set; } = true;

	public static PhysicsRayQueryParameters3D Create(Vector3 from, Vector3 to, uint collisionMask = uint.MaxValue, Array<Rid>? exclude = null) =>
		new() { From = from, To = to, CollisionMask = collisionMask, Exclude = exclude ?? new Array<Rid>() };
}

public partial class PhysicsShapeQueryParameters3D : RefCounted {
	public PhysicsShapeQueryParameters3D() { }

	public Resource? Shape { get; set; }
	public Transform3D Transform { get; set; } = Transform3D.Identity;
	public Vector3 Motion { get; set; }
	public float Margin { get; set; }
	public uint CollisionMask { get; set; } = uint.MaxValue;
	public Array<Rid> Exclude { get; set; } = new();
	public bool CollideWithBodies { get; set; } = true;
	public bool CollideWithAreas { get; set; }
}

public partial class PhysicsPointQueryParameters3D : RefCounted {
	public Vector3 Position { get; set; }
	public uint CollisionMask { get; set; } = uint.MaxValue;
	public Array<Rid> Exclude { get; set; } = new();
	public bool CollideWithBodies { get; set; } = true;
	public bool CollideWithAreas { get; set; }
}

/// <summary>Queries against every enabled box, sphere, capsule and cylinder CollisionShape3D of the
/// collision objects in this world's trees, honouring masks, excludes and body/area choice.</summary>
public partial class PhysicsDirectSpaceState3D : GodotObject {
	private readonly World3D _world;

	internal PhysicsDirectSpaceState3D(World3D world) => _world = world;

	private List<CollisionObject3D> Candidates(uint mask, Array<Rid>? exclude, bool bodies, bool areas) {
		var excluded = exclude is null || exclude.Count == 0 ? null : new HashSet<Rid>(exclude);
		return CollisionObject3D.InWorld(_world).Where(o =>
			(o.CollisionLayer & mask) != 0
			&& (o is Area3D ? areas : bodies)
			&& (excluded is null || !excluded.Contains(o.GetRid()))).ToList();
	}

	/// <summary>The nearest hit along From..To: position, normal, collider, collider_id, rid, shape,
	/// face_index; empty when nothing is hit. Shapes the ray starts inside are skipped unless HitFromInside.</summary>
	public Godot.Collections.Dictionary IntersectRay(PhysicsRayQueryParameters3D parameters) {
		var result = new Godot.Collections.Dictionary();
		Vector3 from = parameters.From, to = parameters.To;
		if ((to - from).LengthSquared() < 1e-12f) return result;
		float best = float.PositiveInfinity;
		Vector3 bestNormal = default;
		CollisionObject3D? bestObject = null;
		int bestShape = -1;
		foreach (var obj in Candidates(parameters.CollisionMask, parameters.Exclude, parameters.CollideWithBodies, parameters.CollideWithAreas)) {
			foreach (var (index, shape) in obj.WorldShapes()) {
				if (shape.Contains(from)) {
					if (!parameters.HitFromInside) continue;
					if (0f < best) { best = 0f; bestNormal = Vector3.Zero; bestObject = obj; bestShape = index; }
					continue;
				}
				if (shape.Raycast(from, to, out float t, out var normal) && t < best) {
					best = t; bestNormal = normal; bestObject = obj; bestShape = index;
				}
			}
		}
		if (bestObject is null) return result;
		result["position"] = from + (to - from) * best;
		result["normal"] = bestNormal;
		result["collider_id"] = bestObject.GetInstanceId();
		result["collider"] = bestObject;
		result["shape"] = bestShape;
		result["rid"] = bestObject.GetRid();
		result["face_index"] = -1;
		return result;
	}

	/// <summary>Every shape overlapping the query shape (up to maxResults): collider, collider_id, rid, shape.</summary>
	public Array<Godot.Collections.Dictionary> IntersectShape(PhysicsShapeQueryParameters3D parameters, int maxResults = 32) {
		var results = new Array<Godot.Collections.Dictionary>();
		if (parameters.Shape is not Shape3D shape || WorldShape.From(shape, parameters.Transform, parameters.Margin) is not { } query) return results;
		foreach (var obj in Candidates(parameters.CollisionMask, parameters.Exclude, parameters.CollideWithBodies, parameters.CollideWithAreas)) {
			foreach (var (index, other) in obj.WorldShapes()) {
				if (results.Count >= maxResults) return results;
				if (!WorldShape.Overlap(query, other)) continue;
				results.Add(new Godot.Collections.Dictionary {
					{ "collider", obj }, { "collider_id", obj.GetInstanceId() }, { "rid", obj.GetRid() }, { "shape", index },
				});
			}
		}
		return results;
	}

	/// <summary>How far along Motion the query shape can move: [safe fraction, unsafe fraction]; [1, 1] when free.</summary>
	public float[] CastMotion(PhysicsShapeQueryParameters3D parameters) {
		if (parameters.Shape is not Shape3D shape || WorldShape.From(shape, parameters.Transform, parameters.Margin) is not { } query) return new[] { 1f, 1f };
		var others = Candidates(parameters.CollisionMask, parameters.Exclude, parameters.CollideWithBodies, parameters.CollideWithAreas)
			.SelectMany(o => o.WorldShapes().Select(s => s.Shape)).ToList();
		var (safe, @unsafe) = WorldShape.Sweep(query, parameters.Motion, others);
		return new[] { safe, @unsafe };
	}

	/// <summary>Shapes containing the point (up to maxResults): collider, collider_id, rid, shape.</summary>
	public Array<Godot.Collections.Dictionary> IntersectPoint(PhysicsPointQueryParameters3D parameters, int maxResults = 32) {
		var results = new Array<Godot.Collections.Dictionary>();
		foreach (var obj in Candidates(parameters.CollisionMask, parameters.Exclude, parameters.CollideWithBodies, parameters.CollideWithAreas)) {
			foreach (var (index, shape) in obj.WorldShapes()) {
				if (results.Count >= maxResults) return results;
				if (!shape.Contains(parameters.Position)) continue;
				results.Add(new Godot.Collections.Dictionary {
					{ "collider", obj }, { "collider_id", obj.GetInstanceId() }, { "rid", obj.GetRid() }, { "shape", index },
				});
			}
		}
		return results;
	}

	internal List<WorldShape> ShapesFor(uint mask, Rid exclude) {
		var excluded = new Array<Rid> { exclude };
		return Candidates(mask, excluded, true, false).SelectMany(o => o.WorldShapes().Select(s => s.Shape)).ToList();
	}
}

/// <summary>A ray from the node along TargetPosition (local), updated every frame and on ForceRaycastUpdate.</summary>
public partial class RayCast3D : Node3D, IInternalProcess {
	private Godot.Collections.Dictionary _hit = new();
	private readonly HashSet<Rid> _exceptions = new();

	public bool Enabled { get; set; } = true;
	public Vector3 TargetPosition { get; set; } = new(0, -1, 0);
	public uint CollisionMask { get; set; } = 1;
	public bool ExcludeParent { get; set; } = true;
	public bool CollideWithAreas { get; set; }
	public bool CollideWithBodies { get; set; } = true;
	public bool HitFromInside { get; set; }
	public bool HitBackFaces { get; set; } = true;

	public void AddException(CollisionObject3D node) => _exceptions.Add(node.GetRid());
	public void AddExceptionRid(Rid rid) => _exceptions.Add(rid);
	public void RemoveException(CollisionObject3D node) => _exceptions.Remove(node.GetRid());
	public void ClearExceptions() => _exceptions.Clear();

	public void ForceRaycastUpdate() {
		var world = GetWorld3D();
		if (world is null) { _hit = new(); return; }
		var exclude = new Array<Rid>(_exceptions);
		if (ExcludeParent && GetParent() is CollisionObject3D parent) exclude.Add(parent.GetRid());
		var t = GlobalTransform;
		_hit = world.DirectSpaceState.IntersectRay(new PhysicsRayQueryParameters3D {
			From = t.Origin, To = t * TargetPosition, CollisionMask = CollisionMask, Exclude = exclude,
			CollideWithAreas = CollideWithAreas, CollideWithBodies = CollideWithBodies, HitFromInside = HitFromInside,
		});
	}

	void IInternalProcess.InternalProcess(double delta) {
		if (Enabled) ForceRaycastUpdate();
	}

	public bool IsColliding() => _hit.Count > 0 && _hit["collider"].AsGodotObject() is { } o && IsInstanceValid(o);
	public GodotObject? GetCollider() => IsColliding() ? _hit["collider"].AsGodotObject() : null;
	public Rid GetColliderRid() => IsColliding() ? _hit["rid"].AsRid() : default;
	public int GetColliderShape() => IsColliding() ? _hit["shape"].AsInt32() : 0;
	public Vector3 GetCollisionPoint() => IsColliding() ? _hit["position"].AsVector3() : Vector3.Zero;
	public Vector3 GetCollisionNormal() => IsColliding() ? _hit["normal"].AsVector3() : Vector3.Zero;
}

internal static class PhysicsDefaults {
	public const float Gravity = 9.8f;
	private const float DefaultDamp = 0.1f;
	private const float FloorFriction = 1f;

	/// <summary>One step of a rigid body: gravity and damping; velocity into shapes it already touches
	/// is removed; then a swept move against other bodies' shapes, where velocity into the surface met
	/// is removed too. On a floor (a contact facing up) friction slows it and its spin dies out.</summary>
	public static void Integrate(RigidBody3D body, float dt) {
		var v = body.LinearVelocity + new Vector3(0, -Gravity * body.GravityScale * dt, 0);
		v *= MathF.Max(0f, 1f - (body.LinearDamp + DefaultDamp) * dt);
		var w = body.AngularVelocity * MathF.Max(0f, 1f - (body.AngularDamp + DefaultDamp) * dt);

		var world = body.GetWorld3D();
		var own = body.WorldShapes().Select(s => s.Shape).ToList();
		var others = world is not null && own.Count > 0 ? world.DirectSpaceState.ShapesFor(body.CollisionMask, body.GetRid()) : new List<WorldShape>();
		var contacts = new List<Vector3>();
		var free = new List<WorldShape>();
		foreach (var other in others) {
			WorldShape? touching = null;
			foreach (var s in own) {
				if (s.Center.DistanceTo(other.Center) <= s.BoundingRadius + other.BoundingRadius + 1e-3f && WorldShape.Overlap(s, other)) { touching = s; break; }
			}
			if (touching is { } t) contacts.Add(other.OutwardNormal(t.Center));
			else free.Add(other);
		}
		// With no shape anywhere below, the body stands on a floor at its own height unless rising
		// (the rule CharacterBody3D follows), so it comes to rest instead of falling forever.
		if (v.Y <= 0 && !own.Any(s => others.Any(o => o.Raycast(s.Center, s.Center + Vector3.Down * 1000f, out _, out _) || o.Contains(s.Center))))
			contacts.Add(Vector3.Up);
		foreach (var n in contacts) v = WithoutInto(v, n);

		var motion = v * dt;
		float safe = 1f;
		if (free.Count > 0 && motion.LengthSquared() > 0)
			foreach (var shape in own) safe = MathF.Min(safe, WorldShape.Sweep(shape, motion, free).Safe);
		body.GlobalPosition += motion * safe;
		if (safe < 1f) {
			var n = ContactNormal(own, motion, safe, free);
			v = WithoutInto(v, n);
			contacts.Add(n);
		}

		if (contacts.Any(n => n.Y > 0.7f)) {
			var tangent = new Vector3(v.X, 0, v.Z);
			float speed = tangent.Length(), drop = FloorFriction * Gravity * MathF.Max(body.GravityScale, 0.1f) * dt;
			v -= speed <= drop ? tangent : tangent / speed * drop;
			w *= MathF.Max(0f, 1f - 8f * dt);
			if (w.Length() < 0.01f) w = Vector3.Zero;
		}
		if (!body.LockRotation && w.LengthSquared() > 0) {
			var t = body.GlobalTransform;
			t.Basis = new Basis(w.Normalized(), w.Length() * dt) * t.Basis;
			body.GlobalTransform = t;
		}
		body.LinearVelocity = v;
		body.AngularVelocity = w;
	}

	private static Vector3 WithoutInto(Vector3 v, Vector3 normal) {
		float into = v.Dot(normal);
		return into < 0 ? v - normal * into : v;
	}

	/// <summary>The surface normal met by a blocked move: a ray from the body's shape centres along the
	/// motion, else the direction opposite the motion.</summary>
	private static Vector3 ContactNormal(List<WorldShape> own, Vector3 motion, float safe, List<WorldShape> others) {
		var dir = motion.Normalized();
		float reach = motion.Length() + own.Max(s => s.BoundingRadius) * 2f + 0.05f;
		float best = float.PositiveInfinity;
		var normal = -dir;
		foreach (var shape in own) {
			var from = shape.Center + motion * safe;
			foreach (var other in others) {
				if (other.Raycast(from, from + dir * reach, out float t, out var n) && t < best) { best = t; normal = n; }
			}
		}
		return normal.Normalized();
	}
}
