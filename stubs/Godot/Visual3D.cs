// Stand-in for the Godot engine's C# API: 3D visuals (mesh instances, lights, particles, decals,
// labels), meshes, materials, skins, skeletons and animation players. Nothing is drawn; properties
// are kept and read back.
using Godot.Collections;

namespace Godot;

public partial class VisualInstance3D : Node3D {
	public uint Layers { get; set; } = 1;
	public int SortingOffset { get; set; }
	public virtual Aabb GetAabb() => new();
}

public partial class GeometryInstance3D : VisualInstance3D {
	public enum ShadowCastingSetting { Off, On, DoubleSided, ShadowsOnly }

	public Material? MaterialOverride { get; set; }
	public Material? MaterialOverlay { get; set; }
	public ShadowCastingSetting CastShadow { get; set; } = ShadowCastingSetting.On;
	public float Transparency { get; set; }
	public float ExtraCullMargin { get; set; }
	public float VisibilityRangeBegin { get; set; }
	public float VisibilityRangeEnd { get; set; }
}

public partial class MeshInstance3D : GeometryInstance3D {
	private readonly System.Collections.Generic.Dictionary<int, Material?> _surfaceOverrides = new();

	public MeshInstance3D() { }

	public Mesh? Mesh { get; set; }
	public Skin? Skin { get; set; }
	public NodePath Skeleton { get; set; } = new("..");

	public int GetSurfaceOverrideMaterialCount() => Mesh?.GetSurfaceCount() ?? 0;
	public Material? GetSurfaceOverrideMaterial(int surface) => _surfaceOverrides.TryGetValue(surface, out var m) ? m : null;
	public void SetSurfaceOverrideMaterial(int surface, Material? material) => _surfaceOverrides[surface] = material;

	/// <summary>The material drawn on a surface: the override, then the surface override, then the mesh's.</summary>
	public Material? GetActiveMaterial(int surface) =>
		MaterialOverride ?? GetSurfaceOverrideMaterial(surface) ?? Mesh?.SurfaceGetMaterial(surface);

	public override Aabb GetAabb() => Mesh?.GetAabb() ?? new Aabb();
}

// Lights

public partial class Light3D : VisualInstance3D {
	public float LightEnergy { get; set; } = 1f;
	public float LightIndirectEnergy { get; set; } = 1f;
	public Color LightColor { get; set; } = new(1, 1, 1);
	public float LightSpecular { get; set; } = 0.5f;
	public bool LightNegative { get; set; }
	public uint LightCullMask { get; set; } = 0xFFFFFFFF;
	public bool ShadowEnabled { get; set; }
	public float ShadowBias { get; set; } = 0.1f;
	public bool EditorOnly { get; set; }
}

public partial class OmniLight3D : Light3D {
	public float OmniRange { get; set; } = 5f;
	public float OmniAttenuation { get; set; } = 1f;
}

public partial class SpotLight3D : Light3D {
	public float SpotRange { get; set; } = 5f;
	public float SpotAttenuation { get; set; } = 1f;
	public float SpotAngle { get; set; } = 45f;
	public float SpotAngleAttenuation { get; set; } = 1f;
}

public partial class DirectionalLight3D : Light3D {
	public float DirectionalShadowMaxDistance { get; set; } = 100f;
}

// Particles

public partial class GpuParticles3D : GeometryInstance3D {
	public bool Emitting { get; set; } = true;
	public int Amount { get; set; } = 8;
	public double Lifetime { get; set; } = 1.0;
	public bool OneShot { get; set; }
	public double Preprocess { get; set; }
	public float SpeedScale { get; set; } = 1f;
	public float Explosiveness { get; set; }
	public float Randomness { get; set; }
	public Material? ProcessMaterial { get; set; }
	public Mesh? DrawPass1 { get; set; }
	public int RestartCount { get; private set; }

	/// <summary>
	/// Nothing in this stub ever raises "finished", whereas Godot emits it once a one-shot emission
	/// has ended; Restart also ignores keepSeed and only sets Emitting and bumps RestartCount.
	/// </summary>
	public event Action Finished { add => AddHandler("finished", value); remove => RemoveHandler("finished", value); }

	public void Restart(bool keepSeed = false) { Emitting = true; RestartCount++; }
}

public partial class CpuParticles3D : GeometryInstance3D {
	public bool Emitting { get; set; } = true;
	public int Amount { get; set; } = 8;
	public double Lifetime { get; set; } = 1.0;
	public bool OneShot { get; set; }
	public float SpeedScale { get; set; } = 1f;
	public float Explosiveness { get; set; }
	public Mesh? Mesh { get; set; }
	public int RestartCount { get; private set; }

	/// <summary>
	/// As with the GPU variant, "finished" is never emitted here, while Godot emits it when a
	/// one-shot emission ends; keepSeed is ignored.
	/// </summary>
	public event Action Finished { add => AddHandler("finished", value); remove => RemoveHandler("finished", value); }

	public void Restart(bool keepSeed = false) { Emitting = true; RestartCount++; }
}

// Decals and labels

public partial class Decal : VisualInstance3D {
	public Vector3 Size { get; set; } = new(2, 2, 2);
	public Texture2D? TextureAlbedo { get; set; }
	public Color Modulate { get; set; } = new(1, 1, 1);
	public float AlbedoMix { get; set; } = 1f;
	public float EmissionEnergy { get; set; } = 1f;
}

public partial class Label3D : GeometryInstance3D {
	public string Text { get; set; } = string.Empty;
	public int FontSize { get; set; } = 32;
	public int OutlineSize { get; set; } = 12;
	public float PixelSize { get; set; } = 0.005f;
	public Color Modulate { get; set; } = new(1, 1, 1);
	public Color OutlineModulate { get; set; } = new(0, 0, 0);
	public BaseMaterial3D.BillboardModeEnum Billboard { get; set; }
	public bool NoDepthTest { get; set; }
	public bool Shaded { get; set; }
	public bool DoubleSided { get; set; } = true;
	public float Width { get; set; } = 500f;
	public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Center;
	public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Center;
}

// Meshes

public partial class Mesh : Resource {
	public enum PrimitiveType { Points, Lines, LineStrip, Triangles, TriangleStrip }

	private System.Collections.Generic.Dictionary<int, Material?> _materials = new();

	public Mesh() { }

	public virtual int GetSurfaceCount() => 0;
	public virtual Aabb GetAabb() => new();
	public void SurfaceSetMaterial(int surfIdx, Material? material) => _materials[surfIdx] = material;
	public Material? SurfaceGetMaterial(int surfIdx) => _materials.TryGetValue(surfIdx, out var m) ? m : null;

	public override Resource Duplicate(bool subresources = false) {
		var copy = (Mesh)base.Duplicate(subresources);
		copy._materials = new(_materials);
		return copy;
	}
}

/// <summary>A mesh of surfaces added from arrays; only the surface count is kept.</summary>
public partial class ArrayMesh : Mesh {
	private int _surfaces;
	public ArrayMesh() { }
	public override int GetSurfaceCount() => _surfaces;
	/// <summary>
	/// The arrays are ignored and only the count grows, unlike Godot, which builds the surface from
	/// them; GetAabb therefore stays an empty box instead of enclosing the vertices.
	/// </summary>
	public void AddSurfaceFromArrays(PrimitiveType primitive, Godot.Collections.Array arrays) => _surfaces++;
	public void ClearSurfaces() => _surfaces = 0;
}

/// <summary>A mesh built vertex by vertex each frame; the surfaces' vertices and colors are kept.</summary>
public partial class ImmediateMesh : Mesh {
	public sealed class Surface {
		public PrimitiveType Primitive { get; init; }
		public Material? Material { get; init; }
		public List<Vector3> Vertices { get; } = new();
		public List<Color> Colors { get; } = new();
	}

	private List<Surface> _surfaces = new();
	private Surface? _building;
	private Color _color = new(1, 1, 1);

	public ImmediateMesh() { }

	internal IReadOnlyList<Surface> Surfaces => _surfaces;

	public void SurfaceBegin(PrimitiveType primitive, Material? material = null) {
		_building = new Surface { Primitive = primitive, Material = material };
		_color = new Color(1, 1, 1);
	}

	public void SurfaceSetColor(Color color) => _color = color;
	/// <summary>
	/// Normals and UVs are dropped here, whereas Godot attaches the last value set to every vertex
	/// added after it.
	/// </summary>
	public void SurfaceSetNormal(Vector3 normal) { }
	public void SurfaceSetUV(Vector2 uv) { }

	public void SurfaceAddVertex(Vector3 vertex) {
		// This stub throws, while Godot reports an error and returns without adding the vertex.
		if (_building is null) throw new InvalidOperationException("SurfaceAddVertex called outside SurfaceBegin/SurfaceEnd.");
		_building.Vertices.Add(vertex);
		_building.Colors.Add(_color);
	}

	public void SurfaceEnd() {
		if (_building is null) throw new InvalidOperationException("SurfaceEnd called without SurfaceBegin.");
		_surfaces.Add(_building);
		SurfaceSetMaterial(_surfaces.Count - 1, _building.Material);
		_building = null;
	}

	public void ClearSurfaces() {
		_surfaces.Clear();
		_building = null;
	}

	/// <summary>
	/// GetAabb is not overridden, so it returns an empty box, while Godot's box encloses the added
	/// vertices.
	/// </summary>
	public override int GetSurfaceCount() => _surfaces.Count;

	public override Resource Duplicate(bool subresources = false) {
		var copy = (ImmediateMesh)base.Duplicate(subresources);
		copy._surfaces = new(_surfaces);
		copy._building = null;
		return copy;
	}
}

public partial class PrimitiveMesh : Mesh {
	public Material? Material { get; set; }
	public bool FlipFaces { get; set; }
	public override int GetSurfaceCount() => 1;
}

public partial class BoxMesh : PrimitiveMesh {
	public Vector3 Size { get; set; } = new(1, 1, 1);
	public override Aabb GetAabb() => new(-Size / 2f, Size);
}

public partial class PlaneMesh : PrimitiveMesh {
	public enum OrientationEnum { X, Y, Z }

	public PlaneMesh() { }

	public Vector2 Size { get; set; } = new(2, 2);
	public OrientationEnum Orientation { get; set; } = OrientationEnum.Y;
	public Vector3 CenterOffset { get; set; }
	public int SubdivideWidth { get; set; }
	public int SubdivideDepth { get; set; }

	public override Aabb GetAabb() => Orientation switch {
		OrientationEnum.X => new(CenterOffset - new Vector3(0, Size.Y, Size.X) / 2f, new Vector3(0, Size.Y, Size.X)),
		OrientationEnum.Z => new(CenterOffset - new Vector3(Size.X, Size.Y, 0) / 2f, new Vector3(Size.X, Size.Y, 0)),
		_ => new(CenterOffset - new Vector3(Size.X, 0, Size.Y) / 2f, new Vector3(Size.X, 0, Size.Y)),
	};
}

public partial class QuadMesh : PlaneMesh {
	public QuadMesh() { Size = new Vector2(1, 1); Orientation = OrientationEnum.Z; }
}

public partial class SphereMesh : PrimitiveMesh {
	public float Radius { get; set; } = 0.5f;
	public float Height { get; set; } = 1f;
	public int RadialSegments { get; set; } = 64;
	public int Rings { get; set; } = 32;
	public override Aabb GetAabb() => new(new Vector3(-Radius, -Height / 2f, -Radius), new Vector3(Radius * 2, Height, Radius * 2));
}

public partial class CapsuleMesh : PrimitiveMesh {
	public float Radius { get; set; } = 0.5f;
	public float Height { get; set; } = 2f;
	public override Aabb GetAabb() => new(new Vector3(-Radius, -Height / 2f, -Radius), new Vector3(Radius * 2, Height, Radius * 2));
}

public partial class CylinderMesh : PrimitiveMesh {
	public float TopRadius { get; set; } = 0.5f;
	public float BottomRadius { get; set; } = 0.5f;
	public float Height { get; set; } = 2f;
	public override Aabb GetAabb() {
		float r = MathF.Max(TopRadius, BottomRadius);
		return new(new Vector3(-r, -Height / 2f, -r), new Vector3(r * 2, Height, r * 2));
	}
}

// Materials

public partial class Material : Resource {
	public int RenderPriority { get; set; }
	public Material? NextPass { get; set; }
}

public partial class BaseMaterial3D : Material {
	public enum ShadingModeEnum { Unshaded, PerPixel, PerVertex }
	public enum TransparencyEnum { Disabled, Alpha, AlphaScissor, AlphaHash, AlphaDepthPrePass }
	public enum CullModeEnum { Back, Front, Disabled }
	public enum BillboardModeEnum { Disabled, Enabled, FixedY, Particles }

	public Color AlbedoColor { get; set; } = new(1, 1, 1);
	public Texture2D? AlbedoTexture { get; set; }
	public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
	public TransparencyEnum Transparency { get; set; }
	public CullModeEnum CullMode { get; set; }
	public BillboardModeEnum BillboardMode { get; set; }
	public bool NoDepthTest { get; set; }
	public bool VertexColorUseAsAlbedo { get; set; }
	public bool EmissionEnabled { get; set; }
	public Color Emission { get; set; } = new(0, 0, 0);
	public float EmissionEnergyMultiplier { get; set; } = 1f;
	public float Metallic { get; set; }
	public float Roughness { get; set; } = 1f;
}

public partial class StandardMaterial3D : BaseMaterial3D {
	public StandardMaterial3D() { }
}

public partial class Shader : Resource {
	public Shader() { }
	public string Code { get; set; } = string.Empty;
}

/// <summary>A material of a custom shader; its uniform values are kept by name.</summary>
public partial class ShaderMaterial : Material {
	private System.Collections.Generic.Dictionary<string, Variant> _parameters = new();

	public ShaderMaterial() { }

	public Shader? Shader { get; set; }

	public void SetShaderParameter(StringName param, Variant value) => _parameters[param.ToString()] = value;
	public Variant GetShaderParameter(StringName param) => _parameters.TryGetValue(param.ToString(), out var v) ? v : default;

	public override Resource Duplicate(bool subresources = false) {
		var copy = (ShaderMaterial)base.Duplicate(subresources);
		copy._parameters = new(_parameters);
		return copy;
	}
}

/// <summary>Bind poses of a skinned mesh; art, so loaded blank.</summary>
public partial class Skin : Resource {
	public Skin() { }
	public int BindCount { get; set; }
	public int GetBindCount() => BindCount;
}

// Skeletons

/// <summary>A bone hierarchy: names, parents, rests and poses are kept; global poses compose parents.</summary>
public partial class Skeleton3D : Node3D {
	private sealed class Bone {
		public string Name = string.Empty;
		public int Parent = -1;
		public Transform3D Rest = Transform3D.Identity;
		public Transform3D Pose = Transform3D.Identity;
	}

	private readonly List<Bone> _bones = new();

	public int AddBone(string name) {
		_bones.Add(new Bone { Name = name });
		return _bones.Count - 1;
	}

	public void ClearBones() => _bones.Clear();
	public int GetBoneCount() => _bones.Count;
	public int FindBone(string name) => _bones.FindIndex(b => b.Name == name);
	public string GetBoneName(int boneIdx) => _bones[boneIdx].Name;
	public void SetBoneName(int boneIdx, string name) => _bones[boneIdx].Name = name;
	public int GetBoneParent(int boneIdx) => _bones[boneIdx].Parent;
	public void SetBoneParent(int boneIdx, int parentIdx) => _bones[boneIdx].Parent = parentIdx;
	public Transform3D GetBoneRest(int boneIdx) => _bones[boneIdx].Rest;
	public void SetBoneRest(int boneIdx, Transform3D rest) => _bones[boneIdx].Rest = rest;
	public Transform3D GetBonePose(int boneIdx) => _bones[boneIdx].Pose;
	public void SetBonePose(int boneIdx, Transform3D pose) => _bones[boneIdx].Pose = pose;
	public void SetBonePosePosition(int boneIdx, Vector3 position) => _bones[boneIdx].Pose.Origin = position;
	public void SetBonePoseRotation(int boneIdx, Quaternion rotation) {
		var pose = _bones[boneIdx].Pose;
		pose.Basis = new Basis(rotation) * Basis.FromScale(Node3D.ScaleOf(pose.Basis));
		_bones[boneIdx].Pose = pose;
	}
	public void ResetBonePose(int boneIdx) => _bones[boneIdx].Pose = _bones[boneIdx].Rest;
	public void ResetBonePoses() { foreach (var b in _bones) b.Pose = b.Rest; }

	/// <summary>The bone's pose in skeleton space (parents' poses applied).</summary>
	public Transform3D GetBoneGlobalPose(int boneIdx) {
		var pose = _bones[boneIdx].Pose;
		for (int p = _bones[boneIdx].Parent, guard = 0; p >= 0 && guard < _bones.Count; p = _bones[p].Parent, guard++)
			pose = _bones[p].Pose * pose;
		return pose;
	}

	public Transform3D GetBoneGlobalRest(int boneIdx) {
		var rest = _bones[boneIdx].Rest;
		for (int p = _bones[boneIdx].Parent, guard = 0; p >= 0 && guard < _bones.Count; p = _bones[p].Parent, guard++)
			rest = _bones[p].Rest * rest;
		return rest;
	}
}

public partial class SkeletonModifier3D : Node3D {
	public bool Active { get; set; } = true;
	public float Influence { get; set; } = 1f;

	public Skeleton3D? GetSkeleton() => GetParent() as Skeleton3D;
}

/// <summary>Drives its PhysicalBone3D children while simulating; here only the state is kept.</summary>
public partial class PhysicalBoneSimulator3D : SkeletonModifier3D {
	private bool _simulating;

	public PhysicalBoneSimulator3D() { }

	/// <summary>
	/// The bones list is ignored and only a flag is set; Godot simulates just the named bones when
	/// the list is not empty, and moves them.
	/// </summary>
	public void PhysicalBonesStartSimulation(Array<StringName>? bones = null) => _simulating = true;
	public void PhysicalBonesStopSimulation() => _simulating = false;
	public bool IsSimulatingPhysics() => _simulating;
}

/// <summary>Follows one bone of the parent skeleton.</summary>
public partial class BoneAttachment3D : Node3D {
	public string BoneName { get; set; } = string.Empty;
	public int BoneIdx { get; set; } = -1;
	public bool OverridePose { get; set; }

	public Skeleton3D? GetSkeleton() => GetParent() as Skeleton3D;
}

// Animation

public partial class Animation : Resource {
	public enum LoopModeEnum { None, Linear, Pingpong }

	public Animation() { }

	public float Length { get; set; } = 1f;
	public LoopModeEnum LoopMode { get; set; }
	public float Step { get; set; } = 1f / 30f;
}

/// <summary>Named animations.</summary>
public partial class AnimationLibrary : Resource {
	private System.Collections.Generic.Dictionary<string, Animation> _animations = new();

	public AnimationLibrary() { }

	public Error AddAnimation(StringName name, Animation animation) {
		_animations[name.ToString()] = animation;
		return Error.Ok;
	}

	public void RemoveAnimation(StringName name) => _animations.Remove(name.ToString());
	public bool HasAnimation(StringName name) => _animations.ContainsKey(name.ToString());
	public Animation? GetAnimation(StringName name) => _animations.TryGetValue(name.ToString(), out var a) ? a : null;
	public Array<StringName> GetAnimationList() => new(_animations.Keys.Select(k => new StringName(k)));

	public override Resource Duplicate(bool subresources = false) {
		var copy = (AnimationLibrary)base.Duplicate(subresources);
		copy._animations = new(_animations);
		return copy;
	}
}

/// <summary>Holds animation libraries; an animation is named "anim" (default library) or "library/anim".</summary>
public partial class AnimationMixer : Node {
	private readonly System.Collections.Generic.Dictionary<string, AnimationLibrary> _libraries = new();

	public bool Active { get; set; } = true;
	public NodePath RootNode { get; set; } = new("..");

	public event Action<StringName> AnimationFinished { add => AddHandler("animation_finished", value); remove => RemoveHandler("animation_finished", value); }
	public event Action<StringName> AnimationStarted { add => AddHandler("animation_started", value); remove => RemoveHandler("animation_started", value); }

	public Error AddAnimationLibrary(StringName name, AnimationLibrary library) {
		_libraries[name.ToString()] = library;
		return Error.Ok;
	}

	public void RemoveAnimationLibrary(StringName name) => _libraries.Remove(name.ToString());
	public bool HasAnimationLibrary(StringName name) => _libraries.ContainsKey(name.ToString());
	public AnimationLibrary? GetAnimationLibrary(StringName name) => _libraries.TryGetValue(name.ToString(), out var l) ? l : null;
	public Array<StringName> GetAnimationLibraryList() => new(_libraries.Keys.Select(k => new StringName(k)));

	public Animation? GetAnimation(StringName name) {
		string text = name.ToString();
		int slash = text.IndexOf('/');
		string lib = slash < 0 ? string.Empty : text[..slash];
		string anim = slash < 0 ? text : text[(slash + 1)..];
		return _libraries.TryGetValue(lib, out var library) ? library.GetAnimation(anim) : null;
	}

	public bool HasAnimation(StringName name) => GetAnimation(name) is not null;

	public string[] GetAnimationList() =>
		_libraries.SelectMany(l => l.Value.GetAnimationList().Select(a => l.Key.Length == 0 ? a.ToString() : $"{l.Key}/{a}")).ToArray();
}

/// <summary>Plays one animation at a time; its position advances each frame and "animation_finished"
/// fires at the end of a non-looping animation.</summary>
public partial class AnimationPlayer : AnimationMixer, IInternalProcess {
	private string _current = string.Empty;
	private bool _playing;
	private float _customSpeed = 1f;
	private readonly Queue<string> _queue = new();

	public AnimationPlayer() { }

	public string Autoplay { get; set; } = string.Empty;
	public string AssignedAnimation { get; set; } = string.Empty;
	public float SpeedScale { get; set; } = 1f;
	public double CurrentAnimationPosition { get; private set; }
	public double CurrentAnimationLength => GetAnimation(AssignedAnimation)?.Length ?? 0;

	/// <summary>The playing animation's name, empty when stopped; setting it plays or stops.</summary>
	public string CurrentAnimation {
		get => _playing ? _current : string.Empty;
		set { if (string.IsNullOrEmpty(value)) Stop(); else Play(value); }
	}

	public override void _Notification(int what) {
		if (what == NotificationReady && Autoplay.Length > 0 && HasAnimation(Autoplay)) Play(Autoplay);
	}

	public bool IsPlaying() => _playing;
	public float GetPlayingSpeed() => _playing ? SpeedScale * _customSpeed : 0f;

	/// <summary>
	/// customBlend is ignored, so switching animations never blends; Animation holds no tracks, so
	/// playing only moves CurrentAnimationPosition and changes no node properties, unlike Godot.
	/// </summary>
	public void Play(StringName? name = null, double customBlend = -1, float customSpeed = 1f, bool fromEnd = false) {
		string anim = name is null || name.IsEmpty ? AssignedAnimation : name.ToString();
		var animation = GetAnimation(anim);
		if (animation is null) {
			GD.PushError($"AnimationPlayer: animation not found: \"{anim}\".");
			return;
		}
		bool resume = anim == AssignedAnimation && !_playing && (name is null || name.IsEmpty);
		if (anim != _current || !resume) CurrentAnimationPosition = fromEnd ? animation.Length : 0;
		_current = anim;
		AssignedAnimation = anim;
		_customSpeed = customSpeed;
		_playing = true;
		EmitSignal("animation_started", new StringName(anim));
	}

	public void PlayBackwards(StringName? name = null, double customBlend = -1) => Play(name, customBlend, -1f, true);

	public void Pause() => _playing = false;

	public void Stop(bool keepState = false) {
		_playing = false;
		_queue.Clear();
		if (!keepState) CurrentAnimationPosition = 0;
	}

	/// <summary>
	/// update and updateOnly are ignored; Godot applies the animation at the new position when
	/// update is true, but here nothing is applied.
	/// </summary>
	public void Seek(double seconds, bool update = false, bool updateOnly = false) {
		double length = CurrentAnimationLength;
		CurrentAnimationPosition = Math.Clamp(seconds, 0, length > 0 ? length : Math.Max(0, seconds));
	}

	public void Queue(StringName name) => _queue.Enqueue(name.ToString());
	public void ClearQueue() => _queue.Clear();

	void IInternalProcess.InternalProcess(double delta) {
		if (!_playing || !Active) return;
		var animation = GetAnimation(_current);
		if (animation is null) { _playing = false; return; }
		double length = animation.Length;
		double position = CurrentAnimationPosition + delta * SpeedScale * _customSpeed;
		if (animation.LoopMode != Animation.LoopModeEnum.None && length > 0) {
			CurrentAnimationPosition = ((position % length) + length) % length;
			return;
		}
		if (position >= 0 && position < length) { CurrentAnimationPosition = position; return; }
		CurrentAnimationPosition = Math.Clamp(position, 0, length);
		_playing = false;
		EmitSignal("animation_finished", new StringName(_current));
		if (!_playing && _queue.Count > 0) Play(_queue.Dequeue());
	}
}

/// <summary>Blends animations of an AnimationPlayer; only its settings are kept.</summary>
public partial class AnimationTree : AnimationMixer {
	/// <summary>
	/// This stub keeps only the player path and never processes or blends anything, unlike Godot's
	/// AnimationTree.
	/// </summary>
	public NodePath AnimPlayer { get; set; } = new();
}
